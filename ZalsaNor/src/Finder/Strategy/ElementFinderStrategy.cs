/*
 * Turns the request into a FinderQueryData, gets the IShadowUI for the request's window handle,
 * sets its partial-match threshold and runs Find on it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor.Finder.Strategy
{
    public class ElementFinderStrategy
    {

        public virtual List<IUIAutomationElement> FindElements(Request request, CancellationToken token, int matchPercentage = 50)
        {
            IntPtr hWnd = new IntPtr(Convert.ToInt32(request.wnd_handle));
            FinderQueryData query = ShadowUIUtil.GetFinderQuery(request);
            IShadowUI shadowUi = ShadowUIManager.GetFor(hWnd);
            // The threshold is written onto the returned object rather than passed to Find, and
            // ShadowUI's PartialMatch reads it from there.
            shadowUi.MinPercentageMatchNeeded = matchPercentage;
            return shadowUi.Find(query);
        }
    }
}
