using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor
{
    /// <summary>
    /// Finds SAP shells and their inner elements. The type id constant is declared but not read in
    /// the code shown.
    /// </summary>
    class GuiShellUtil
    {
        /// <summary>
        /// TYPE of SAP Gui Shell
        /// </summary>
        private const int GuiShell_TYPE = 122;
        /// <summary>
        /// Constructor
        /// </summary>
        public GuiShellUtil()
        {
        }
        /// <summary>
        /// Method for getting an element by id from SAP GUI Shell
        /// </summary>
        /// <param name="id">Unique identifier of the target element</param>
        /// <param name="ancestorElement"></param>
        /// <param name="element">Target Element </param>
        public static void GetElementById(sapfewse.GuiComponent compFound, String id, sapfewse.GuiVContainer ancestorElement, out ZalveliaSAPWrapper element)
        {
            // With no component found directly, the last path segment is treated as an id inside a
            // shell, and everything before it as the shell's own id. Example:
            // "wnd[0]/usr/shell/[3,COL]" splits into the base "wnd[0]/usr/shell" and the inner id
            // "[3,COL]".
            if (compFound == null)
            {
                string[] wordList = id.Split('/');
                string idInShell = wordList[wordList.Length - 1];
                wordList = wordList.Take(wordList.Count() - 1).ToArray();
                string shellBaseId = String.Join("/", wordList);

                // Passing false asks FindById not to raise when nothing matches, so a miss comes
                // back as null and is logged below.
                compFound = ancestorElement.FindById(shellBaseId, false);
                if (compFound == null)
                {
                    Logger.Log.Debug("SAP Element Not Found, id: " + id);
                    element = null;
                }
                else GetShellComponentById(compFound, idInShell, true, out element);
            }
            else
            {
                element = new ZalveliaSAPWrapper();
                SAPCommonUtil.GetZalveliaWrapper<sapfewse.GuiComponent>(element, compFound);
            }
        }

        /// <summary>
        /// Method for gettingn Gui Shell from SAP GUI
        /// </summary>
        /// <param name="compFound"></param>
        /// <param name="id"></param>
        /// <param name="isChildComponent"></param>
        /// <param name="element"></param>
        private static void GetShellComponentById(sapfewse.GuiComponent compFound, String id, bool isChildComponent, out ZalveliaSAPWrapper element)
        {
            element = new ZalveliaSAPWrapper();
            Logger.Log.Debug("Shell located: " + compFound.Id);
            // The cast assumes the found base component is a GuiShell; any other type throws
            // InvalidCastException.
            sapfewse.GuiShell sapElementToSearch = (sapfewse.GuiShell)compFound;
            var sapGuiShellFactory = new SAPGuiShellFactory();

            SAPGuiShellComponent shellComponent = sapGuiShellFactory.GetShellChildComponent(sapElementToSearch);
            shellComponent.GetElementById(element, id);

            Logger.Log.Debug("Element loaded with: Id " + element.id + " relativeId " + element.relativeId + " Left: " + element.left + " Top: " + element.top + " Width: " + element.width + " Height: " + element.height + " Element screen left: " + element.screenLeft + " Element screen top: " + element.screenTop);
        }

        /// <summary>
        /// Method for getting all the Gui Shell in a SAP GUI
        /// </summary>
        /// <param name="ancestorElement">SAP GUI Structure in the JSON format</param>
        /// <param name="idList">List of ids of Gui Shell</param>
        private static void GetAllShell(sapfewse.GuiVContainer ancestorElement, List<String> idList)
        {
            Logger.Log.Debug("ancestor children count:" + ancestorElement.Children.Count);
            sapfewse.GuiComponentCollection children = ancestorElement.Children;
            // A leaf container is reported only when it is itself a GuiShell.
            if (children.Count == 0)
            {
                if (ancestorElement.Type.Equals("GuiShell"))
                    idList.Add(ancestorElement.Id);
            }
            else
            {
                // Every child of one of these area types is searched.
                string[] elements = new string[] { "GuiUserArea", "GuiDockShell", "GuiContainerShell" };
                foreach (sapfewse.GuiComponent child in children)
                {
                    Logger.Log.DebugFormat("Found component id {0} and name {1}", child.Id, child.Name);
                    if (elements.Contains(child.Type))
                    {
                        GetAllShellByBaseId(child, idList);
                    }
                }
            }

        }

        /// <summary>
        /// Method for getting all the Gui Shell by base Id
        /// </summary>
        /// <param name="rootElement">Root element</param>
        /// <param name="idList">List of ids of the Gui Shell</param>
        private static void GetAllShellByBaseId(sapfewse.GuiComponent rootElement, List<String> idList)
        {
            // Non-containers have no Children, so they stop the recursion before the property
            // read.
            if (rootElement == null || rootElement.ContainerType == false)
                return;

            // Children is read through the late-bound helper because GuiComponent does not declare
            // it.
            sapfewse.GuiComponentCollection children = (sapfewse.GuiComponentCollection)PlayerUtil.GetProperty(rootElement, "Children");
            if (children.Count == 0)
            {
                // Only childless GuiShells are collected; shells that have children are descended
                // into instead.
                if (rootElement.Type.Equals("GuiShell"))

                    idList.Add(rootElement.Id);
            }
            else
            {
                foreach (sapfewse.GuiComponent child in children)
                {
                    GetAllShellByBaseId(child, idList);
                }
            }
        }

        public static List<IUIElement> GetByNamefromShells(String name, sapfewse.GuiVContainer ancestorElement)
        {
            var sapGuiShellFactory = new SAPGuiShellFactory();
            List<IUIElement> matchingElements = new List<IUIElement>();
            List<String> shellIds = new List<string>();

            GetAllShell(ancestorElement, shellIds);

            foreach (string shellId in shellIds)
            {
                // Each id came from this ancestor's subtree, so the cast assumes it still resolves
                // to a GuiShell.
                sapfewse.GuiShell sapShellToSearch = (sapfewse.GuiShell)ancestorElement.FindById(shellId);
                SAPGuiShellComponent shellComponent = sapGuiShellFactory.GetShellChildComponent(sapShellToSearch);
                List<IUIElement> sapElements = shellComponent.GetElementByName(name);
                matchingElements.AddRange(sapElements);
            }
            return matchingElements;
        }
    }
}
