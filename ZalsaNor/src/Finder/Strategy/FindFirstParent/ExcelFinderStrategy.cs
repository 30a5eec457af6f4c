/*
 * Finds Excel UI elements through a chain of searches, each later one run only while the list is
 * still empty. The first step depends on CommonUtil.UseDataItemCheckForExcel: cells, or every
 * element when the flag is off, go to ValuePatternStrategy, and other control types go to the base
 * search. After that come the recorded traversal path, then the base search again with a retry
 * under an alternate hyperlink name, and last a direct UI Automation FindAll when the main window
 * handle is not the window's actual parent. The first step that returns anything decides the
 * result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using ZalsaNor.Finder.Strategy.FindFirstParent;
using static CalbeFen.TaldabexConstants;
using static UIAutomationClient.UIA_PropertyIds;
using Array = System.Array;

namespace ZalsaNor.Finder.Strategy.FindFirstParent
{
    public class ExcelFinderStrategy : ElementFinderStrategy
    {
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
            int matchPercentage = 80)
        {
            var elements = new List<IUIAutomationElement>();

            // Check if Excel-specific logic should be used
            if (CommonUtil.UseDataItemCheckForExcel)
            {
                if (request.control_type_id == ControlTypes.Cell)
                {
                    Logger.Log.Debug("Element is a cell (DataItem). Using Excel-specific strategy (flag enabled).");
                    elements = new ValuePatternStrategy().FindElements(request, token, 50);
                }
                else
                {
                    Logger.Log.DebugFormat("Element ControlType: {0}. Using base finder (flag enabled).", request.control_type_id);
                    // This is the only call in the chain that passes the caller's matchPercentage
                    // on.
                    elements = base.FindElements(request, token, matchPercentage);
                }
            }
            else
            {
                // Flag is disabled. Always use the Excel-specific strategy.
                Logger.Log.Debug("UseDataItemCheckForExcel flag disabled. Using Excel-specific strategy for all elements.");
                elements = new ValuePatternStrategy().FindElements(request, token, 50);
            }

            if (elements.Count == 0 && request.find_first_traversal_path != null)
            {
                Logger.Log.DebugFormat("Finding element using find first traversal path");
                var element = ElementTraversalPathExtractor.FindElementByFindFirstTraversalPath(request,
                    new IntPtr(Convert.ToInt32(request.wnd_handle)));
                if (element != null)
                {
                    Logger.Log.DebugFormat("Found element using find first traversal path");
                    elements.Add(element);
                }
            }

            if (elements.Count == 0)
            {
                Logger.Log.Debug("Finding element using shadow ui");

                // Called without a percentage, so the base method's own default applies. When the
                // flag is on and the element is not a cell, this repeats the first search with
                // that default in place of matchPercentage.
                elements = base.FindElements(request, token);
                // Only hyperlinks get a second try, made on a clone so that the caller's request
                // keeps its name. A null name makes GetAlternateHyperlinkName throw out of
                // FindElements, since no try covers this step.
                if (elements.Count == 0 && request.control_type_id == ControlTypes.Hyperlink)
                {
                    var alternateHyperlinkName = GetAlternateHyperlinkName(request.name);
                    var tempRequest = request.Clone();
                    tempRequest.name = alternateHyperlinkName;
                    elements = base.FindElements(tempRequest, token, 80);
                }
            }
            // Last resort for windows whose main handle is not their actual parent: a live FindAll
            // over the window's descendants that match both control type and name exactly.
            // Failures are logged and swallowed, so elements added before an exception are still
            // returned.
            if (elements.Count == 0 && !ProcessUtil.IsMainWindowHandleActualParent(new IntPtr(Convert.ToInt32(request.wnd_handle))))
            {
                try
                {
                    Logger.Log.DebugFormat("ExcelFinderStrategy : Main window handle not actual parent. Searching via FindAll. Window handle {0}", request.wnd_handle);
                    var automation = AutomationUtil.GetAutomation();
                    var root = AutomationUtil.GetRootElement(new IntPtr(Convert.ToInt32(request.wnd_handle)));
                    var findConditions = new List<IUIAutomationCondition>
                    {
                        automation.CreatePropertyCondition(UIA_ControlTypePropertyId, request.control_type_id),
                        automation.CreatePropertyCondition(UIA_NamePropertyId, request.name)
                    };
                    var findAllResult = root.FindAll(TreeScope.TreeScope_Descendants, automation.CreateAndConditionFromArray(findConditions.ToArray()));
                    for (int i = 0; i < findAllResult.Length; i++)
                    {
                        IUIAutomationElement element = findAllResult.GetElement(i);
                        elements.Add(element);
                    }
                    Logger.Log.DebugFormat("Number of elements found via findAll for ExcelFinderStrategy - {0}", elements.Count);
                }
                catch (Exception e)
                {
                    Logger.Log.Error("Error while fetching elements via FindAll via excel custom finder", e);
                }
            }

            return elements;
        }

        /// <summary>
        /// Example: "Followed Sales" becomes "Sales". The +1 skips the space after the word.
        /// "Sales" and "Sales followed" get the prefix, e.g. "Followed Sales". A null name throws
        /// here.
        /// </summary>
        private string GetAlternateHyperlinkName(string name)
        {
            var alternateHyperlinkName = String.Empty;
            if (name.ToLower().Contains("followed "))
            {
                //removing "Followed"
                alternateHyperlinkName = name.Substring(name.ToLower().IndexOf("followed") + 1 + "followed".Length);
            }
            else
            {
                alternateHyperlinkName = string.Format("Followed {0}", name);
            }

            return alternateHyperlinkName;
        }
    }
}
