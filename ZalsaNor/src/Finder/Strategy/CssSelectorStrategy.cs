/*
 * Searches the cache with the request's CSS selector, then tries each or-selector in order until
 * one returns elements. If all come back empty, structure-change events are being ignored and
 * ShadowUIManager calls for a fallback, a population for the window is started without waiting, so
 * this call still returns the empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Finder.Strategy
{
    class CssSelectorStrategy : ElementFinderStrategy
    {
        public override List<IUIAutomationElement> FindElements(Request request, CancellationToken token, int matchPercentage = 50)
        {
            IntPtr hWnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
            List<IUIAutomationElement> foundElements = ShadowUIUtil.FindInCacheUsingCss(request.cssRequest, hWnd, token);
            int index = 0;
            // Stops at the first non-empty result; for or_selectors [null, A, B], the null is
            // skipped, A is searched, and B runs only if A also finds nothing.
            while (foundElements.Count == 0 && request.cssRequest.or_selectors != null && index < request.cssRequest.or_selectors.Count)
            {
                Request orFilter = request.cssRequest.or_selectors.ElementAt(index);
                index++;
                if (orFilter != null)
                {
                    foundElements = ShadowUIUtil.FindInCacheUsingCss(orFilter, hWnd, token);
                }
            }
            if(foundElements.Count == 0 && CommonUtil.IgnoreStructureChangeEvent && ShadowUIManager.ShouldFallbackAndPopulate(hWnd))
            {
                ShadowUIManager.RunPopulateShadowUIThread(hWnd, token, shouldWait:false);
            }
            return foundElements;
        }
    }
}
