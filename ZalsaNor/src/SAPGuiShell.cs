using System;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor
{
    /// <summary>
    /// Gui Shell implementation from SAP Gui Shell
    /// </summary>
    class SAPGuiShell : SAPGuiShellComponent
    {
        private sapfewse.GuiShell shell;
        private const String GuiShell_NAME = "shell";

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="shell">SAP Gui Shell</param>
        public SAPGuiShell(sapfewse.GuiShell shell)
        {
            this.shell = shell;
        }

        /// <summary>
        /// Method to get an element present in the cell by the coordinates in the Gui Shell
        /// </summary>
        /// <param name="session"></param>
        /// <param name="element">Zalvelia element object</param>
        /// <param name="point">Coordinates of the target element</param>
        public void GetElementByPosition(sapfewse.GuiSession session, ZalveliaSAPWrapper element, tagPOINT point)
        {
            Logger.Log.Debug("Shell located: " + shell.Id);

            string windowId = session.ActiveWindow.Id;
            string windowName = session.ActiveWindow.Text;

            element.activeWindowId = windowId;
            element.activeWindowName = windowName;

            // The window fields are set before the wrapper is filled, so if GetZalveliaWrapper also
            // sets them, its values win.
            SAPCommonUtil.GetZalveliaWrapper<sapfewse.GuiShell>(element, shell);
        }

        /// <summary>
        /// Method to get the properties of the shell by its Id
        /// </summary>
        /// <param name="element">ZALVELIA element to be found for the target element</param>
        /// <param name="id">Id of the target element</param>
        public void GetElementById(ZalveliaSAPWrapper element, String id)
        {
            Logger.Log.Debug("Shell located: " + shell.Id);

            // The id is ignored; a plain shell has no inner addressing, so the shell itself is
            // returned.
            SAPCommonUtil.GetZalveliaWrapper<sapfewse.GuiShell>(element, shell);
        }

        /// <summary>
        /// Method to get an element inside a shell by its name
        /// </summary>
        /// <param name="name">Expected name of the element</param>
        /// <returns> Collections of all elements that match the given name in the Gui Shell</returns>

        public List<IUIElement> GetElementByName(string name)
        {
            Logger.Log.Debug("Shell located: " + shell.Id);
            List<IUIElement> sapElements = new List<IUIElement>();
            // Only the literal name "shell" matches, and then the result is the shell itself.
            if (GuiShell_NAME.Equals(name))
            {
                ZalveliaSAPWrapper element = new ZalveliaSAPWrapper();
                SAPCommonUtil.GetZalveliaWrapper<sapfewse.GuiShell>(element, shell);
                sapElements.Add(new SAPElement(element));
            }

            return sapElements;
        }

        /// <summary>
        /// Method to get the coordinates of the element
        /// </summary>
        /// <param name="element">element to be located</param>
        /// <param name="id">id of the element</param>
        public void GetCoordinates(ZalveliaSAPWrapper element, String id)
        {
            // Reads the geometry from the element's current SAP object through late-bound property
            // reads. The id is not used.
            sapfewse.GuiComponent target = element.getSAPElement();

            int screenTop = (int)PlayerUtil.GetProperty(target, "ScreenTop");
            int screenLeft = (int) PlayerUtil.GetProperty(target, "ScreenLeft");


            element.screenLeft = screenLeft;
            element.screenTop = screenTop;
            element.left = (int) PlayerUtil.GetProperty(target, "Left");
            element.top = (int) PlayerUtil.GetProperty(target, "Top");
            element.height = (int) PlayerUtil.GetProperty(target, "Height");
            element.width = (int) PlayerUtil.GetProperty(target, "Width");
            element.helpText = PlayerUtil.GetProperty(target, "Text").ToString();
        }
    }
}
