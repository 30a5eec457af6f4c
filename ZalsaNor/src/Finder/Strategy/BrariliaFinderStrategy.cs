/*
 * Runs the base shadow-cache search with a fixed 80 percent threshold. If that finds nothing, the
 * request carries a find-first traversal path and ShadowUIManager reports no population in
 * progress, the element is looked up along that path inside the request's window and appended when
 * found.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using ZalsaNor.Finder.Helper;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Finder.Strategy
{
    public class BrariliaFinderStrategy : ElementFinderStrategy
    {
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token, int matchPercentage = 80)
        {
            // The base search always uses 80, whatever matchPercentage is passed in.
            List<IUIAutomationElement> foundElements = base.FindElements(request, token, 80);
            if (foundElements.Count == 0 && request.find_first_traversal_path != null && !ShadowUIManager.IsPopulateInProgress())
            {
                Logger.Log.DebugFormat("Finding element using find first traversal path");
                IUIAutomationElement element = ElementTraversalPathExtractor.FindElementByFindFirstTraversalPath(request, new IntPtr(Convert.ToInt32(request.wnd_handle)));
                if (element != null)
                {
                    Logger.Log.DebugFormat("Found element using find first traversal path");
                    foundElements.Add(element);
                }
            }
            return foundElements; 
        } 
    }
}
