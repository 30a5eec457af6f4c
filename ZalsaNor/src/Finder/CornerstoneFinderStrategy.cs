/*
 * Accepts or drops Cornerstone element results depending on whether the requested window is
 * topmost. FindElements takes the base finder's 80 percent matches and passes them to
 * FilterElementsByWindowFocus. That filter rebuilds the window from the request's traversal path,
 * finds it through the shadow UI at 100 percent and checks each hit against its parent's first
 * child. The list is kept whole or dropped whole; no single element is checked against its own
 * window.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using ZalsaNor.Finder.Shadowui;
using ZalsaNor.Finder.Strategy;
using static CalbeFen.Logger;

namespace ZalsaNor.Finder;

public class CornerstoneFinderStrategy : ElementFinderStrategy
{
    public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
        int matchPercentage = 100)
    {
        var elements = base.FindElements(request, token, 80);
        
        Log.DebugFormat("Cornerstone custom finder : request id {0} , number of elements found from cache {1}",
            request.finder_request_id, elements.Count);
        
        elements = FilterElementsByWindowFocus(elements, request, 100);
        
        // Null and empty results skip this log and are returned as they are.
        if(elements != null && elements.Count > 0)
        {
            Log.DebugFormat(
                "CornerStone custom finder : request id {0} , number of elements found after window filtering {1}",
                request.finder_request_id, elements.Count);
        }
        
        return elements;
    }

    private List<IUIAutomationElement> FilterElementsByWindowFocus(List<IUIAutomationElement> elements, Request request,
        int match)
    {
        var wnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
        // This list stays empty and is the result only when no found window is judged topmost.
        var result = new List<IUIAutomationElement>();

        if (request.traversal_path == null)
        {
            Log.DebugFormat("No traversal path found in request, skipping window filtering.");
            return elements;
        }

        var windowElement = ElementTraversalPathExtractor.FindWindowElementByTraversal(request,
            new IntPtr(Convert.ToInt32(request.wnd_handle)));
        
        // Unlike the Axium check, a window with an empty name still goes on to the lookup.
        if (windowElement == null)
        {
            Log.DebugFormat("No window element found from traversal path, skipping window filtering.");
            return elements;
        }
        
        var data = new FinderQueryData
        {
            Name = windowElement.Name,
            ControlType = windowElement.ControlType,
            AutomationId = windowElement.AutomationId,
            IsDisplaySelectorFlow = request.is_display_selector_flow
        };

        var shadowUI = ShadowUIManager.GetFor(wnd);

        shadowUI.MinPercentageMatchNeeded = match;

        var windowSearchResult = shadowUI.Find(data);


        foreach (var windowElementResult in windowSearchResult)
        {
            try
            {
                var treewalker = AutomationUtil.GetWalker();
                var parent = treewalker.GetParentElement(windowElementResult);
                if(parent == null) continue;

                var firstChild = treewalker.GetFirstChildElement(parent);

                if (firstChild == null) continue;
                // Names are compared, not identities. If any found window has the same name as its
                // parent's first child, the whole list is returned without checking which window
                // each element belongs to.
                if (windowElementResult.CurrentName.Equals(firstChild.CurrentName))
                {
                    return elements;
                }
            }
            catch (Exception ex)
            {
                // A hit whose UIA calls throw is skipped, and the next hit is tried.
                Log.Warn("Exception while checking window element ", ex);
            }
        }
        
        Log.DebugFormat("No matching window elements found. No elements returned.");
        return result;
    }
}
