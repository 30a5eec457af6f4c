/*
 * Three element finder strategies that combine the base ElementFinderStrategy search with a
 * fallback. AlnevanFinderStrategy tries the recorded traversal path first and falls back to the
 * base search, and MSTeamsFinderStrategy runs the two the other way round. ValuePatternStrategy
 * searches the shadow UI cache for elements whose value pattern equals the request's. The base
 * searches run at fixed percentages of 80 and 50, whatever the caller passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using CalbeFen.Observer;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Finder.Strategy
{
    public class AlnevanFinderStrategy : ElementFinderStrategy
    {
        /// <summary>
        /// The traversal path is tried only when the request carries one. wnd_handle is converted
        /// with Convert.ToInt32, so a non-numeric handle throws here.
        /// </summary>
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
            int matchPercentage = 80)
        {
            var elements = new List<IUIAutomationElement>();
            if (request.find_first_traversal_path != null)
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

            //if not found element using findFirstTraversalPath or is null, find elements based on handle and css
            if (elements.Count == 0)
            {
                // Runs at 80 whatever matchPercentage was passed, and replaces the list, which is
                // empty at this point.
                elements = base.FindElements(request, token, 80);
            }

            return elements;
        }
    } 

    /// <summary>
    /// Reverses the Alnevan order: the base search at 50 percent runs first, and the traversal path
    /// is only a fallback when it finds nothing.
    /// </summary>
    public class MSTeamsFinderStrategy : ElementFinderStrategy
    {
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
            int matchPercentage = 50)
        {
            var elements = base.FindElements(request, token, 50);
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

            return elements;
        }
    }

    public class ValuePatternStrategy : ElementFinderStrategy
    {
        /// <summary>
        /// Returns an empty list when the request has no value_pattern. Otherwise it searches the
        /// shadow UI cache with a reduced request that carries only content type, control type, the
        /// display flag and one exact value_pattern attribute, so name, automation id and the other
        /// fields of the original request take no part in the match.
        /// </summary>
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token,
            int matchPercentage = 50)
        {
            var elements = new List<IUIAutomationElement>();
            // is_display_selector_flow is forced to true for the cache lookup and then restored.
            // The restore below is skipped if the lookup throws, for example on cancellation.
            var is_display_selector_flow = request.is_display_selector_flow;
            if (!string.IsNullOrEmpty(request.value_pattern))
            {
                request.is_display_selector_flow = true;
                // is_display_selector_flow here reads the value that was just set to true.
                var valuePatternRequest = new Request
                    {
                        content_type = request.content_type,
                        control_type_id = request.control_type_id,
                        is_display_selector_flow = request.is_display_selector_flow,
                        attributes = new List<AdditionalProperty>
                        {
                            new AdditionalProperty()
                                { attribute = "value_pattern", type = "=", value = request.value_pattern }
                        }
                    };
                var hWnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
                elements = ShadowUIUtil.FindInCacheUsingCss(valuePatternRequest, hWnd, token);
                Logger.Log.DebugFormat("Found {0} elements using value pattern", elements.Count);
            }

            request.is_display_selector_flow = is_display_selector_flow;
            return elements;
        }
    }
}
