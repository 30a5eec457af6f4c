/*
 * Narrows the elements found for an Axium window to those that sit inside the window the request
 * points at. FindElements runs the base finder at an 80 percent match and passes the list to
 * FilterElementsByWindowFocus. That filter rebuilds the target window from the request's traversal
 * path and looks it up through the shadow UI at a 100 percent match. Once a found window passes
 * the first-child check, it keeps only the elements whose nearest Window ancestor has the same
 * name, using FindParentWindow and one tree walker per call.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using ZalsaNor.Finder.Shadowui;
using ZalsaNor.Finder.Strategy;
using CalbeFen.Helper;
using static CalbeFen.Logger;

namespace ZalsaNor.Finder;

public class AxiumFinderStrategy : ElementFinderStrategy
{
    public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
        int matchPercentage = 100)
    {
        // The matchPercentage argument is not passed on, so the cache lookup always uses 80;
        // looser matches get in here and the window filter below narrows them.
        var elements = base.FindElements(request, token, 80);
        Log.DebugFormat("Axium custom finder : request id {0} , number of elements found from cache {1}",
            request.finder_request_id, elements.Count);
        elements = FilterElementsByWindowFocus(elements, request, 100);
        
        if (elements != null && elements.Count > 0)
        {
            Log.DebugFormat(
                "Axium custom finder : request id {0} , number of elements found after window filtering {1}",
                request.finder_request_id, elements.Count);
        }
        else
        {
            // A null result and an empty result both land here, and either one is returned as it
            // is.
            Log.DebugFormat("Filter returned empty list for request {0}, fallback finder will be triggered", 
                request.finder_request_id);
        }
	    
        return elements;
    }
    
    /// <summary>
    /// The walk starts at the element itself, so an element that is a Window returns itself. It
    /// returns the first ancestor of Window control type, or null when the root is passed without
    /// finding one or when any UIA call throws; the caller treats null as a rejection.
    /// </summary>
    private IUIAutomationElement FindParentWindow(IUIAutomationElement element, IUIAutomationTreeWalker treeWalker)
    {
        var currentElement = element;
        while (currentElement != null)
        {
            try
            {
                var controlType = currentElement.CurrentControlType;
                if (controlType == UIA_ControlTypeIds.UIA_WindowControlTypeId)
                {
                    return currentElement;
                }
                
                currentElement = treeWalker.GetParentElement(currentElement);
            }
            catch
            {
                return null;
            }
        }
        
        return null;
    }
    
    private List<IUIAutomationElement> FilterElementsByWindowFocus(List<IUIAutomationElement> elements, Request request, int match)
	{
		var wnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
		
		if (request.traversal_path == null)
		{
			Log.DebugFormat("No traversal path found in request, skipping window filtering.");
			return elements;
		}
		
		var windowElement = ElementTraversalPathExtractor.FindWindowElementByTraversal(request, 
			new IntPtr(Convert.ToInt32(request.wnd_handle)));
		
		// If no window can be rebuilt from the path, or it has no name, the list is returned
		// untouched, because the matching below compares by name.
		if (windowElement == null || string.IsNullOrEmpty(windowElement.Name))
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
        
        // A threshold of 100 makes the window lookup exact, unlike the 80 percent element lookup.
        shadowUI.MinPercentageMatchNeeded = match;
		
		var windowSearchResult = shadowUI.Find(data);
		var treeWalker = AutomationUtil.GetWalker();

		foreach (var windowElementResult in windowSearchResult)
		{
			try
			{
				var parent = treeWalker.GetParentElement(windowElementResult);
				
				if(parent == null) continue;
				
				var firstChild = treeWalker.GetFirstChildElement(parent);

				if (firstChild == null) continue;
				
				// A found window counts as topmost when its name equals the name of its parent's
				// first child, which compares CurrentName rather than element identity. Only the
				// first window that passes is used, and its result is returned at once.
				if (windowElementResult.CurrentName.Equals(firstChild.CurrentName))
				{
					Log.DebugFormat("Window '{0}' is topmost, validating cached elements belong to this window", 
						windowElementResult.CurrentName);
					
					var matchedElements = new List<IUIAutomationElement>();
					
					foreach (var element in elements)
					{
						try
						{
							var parentWindow = FindParentWindow(element, treeWalker);
							
							if (parentWindow != null)
							{
								var parentWindowName = parentWindow.CurrentName;
								
								// Elements are matched against the name rebuilt from the traversal
								// path, not against windowElementResult, so any window with that
								// name qualifies.
								if (parentWindowName != null && parentWindowName.Equals(windowElement.Name))
								{
									matchedElements.Add(element);
									Log.DebugFormat("Element's parent window: '{0}' matches requested '{1}' - ACCEPTED", 
										parentWindowName, windowElement.Name);
								}
								else
								{
									Log.DebugFormat("Element's parent window: '{0}' does NOT match requested '{1}' - REJECTED", 
										parentWindowName ?? "NULL", windowElement.Name);
								}
							}
							else
							{
								Log.DebugFormat("Could not find parent window for element - REJECTED");
							}
						}
						catch (Exception ex)
						{
							// An element whose check throws is dropped, the same as a rejected
							// one.
							Log.WarnFormat("Exception checking element parent window: {0}", ex.Message);
						}
					}
					
					return matchedElements;
				}
			}
			catch (Exception ex)
			{
				Log.Warn("Exception while checking window element ", ex);
			}
		}
		
		// This is reached when the search found nothing or no found window passed the topmost
		// check; unlike the early exits above, it discards every element.
		Log.DebugFormat("No matching window elements found. No elements returned.");
		return new List<IUIAutomationElement>();
	}
}
