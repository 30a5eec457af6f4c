/*
 * Contract for locating UI elements in a target window identified by handle. Lookups return either
 * a string result or an IUIElement, found by runtime id, bounding rectangle, automation id or
 * name. The multi-find overloads take a list of requests and a marks cache and return nothing.
 * CleanUp and ClearState are separate members for resetting held state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;

namespace ZalsaNor
{
    public interface IFinder
    {
        string GetElements(IntPtr hWnd, IntPtr mainWindowHandle, Request request, CancellationToken token);

        IUIElement ProcessFoundElement(IntPtr hWnd, string message, Request request, CancellationToken token);

        string GetElementsByCondition(IntPtr hWnd, IntPtr mainWindowHandle, string utfString, Request message);

        void GetElements(List<MultiFindRequest> mfr, Dictionary<object, MarksV1> marksCache, IntPtr hWnd, IntPtr mainWindowHandle, CancellationToken token);

        void GetElementsByCondition(List<MultiFindRequest> mfr, Dictionary<object, MarksV1> marksCache, IntPtr hWnd, IntPtr mainWindowHandle, CancellationToken token);

        void CleanUp();

        IUIElement GetItemByRunTimeId(IntPtr hWnd, object runTimeID);

        IUIElement GetItemByBoundingRect(IntPtr hWnd, tagRECT boundingRect);

        IUIElement GetItemByBoundingRectAndCtrlType(IntPtr hWnd, tagRECT boundingRect, int controlType);

        IUIElement GetItemByAID(IntPtr hWnd, string automationId, int controlType);

        IUIElement GetItemByName(IntPtr hWnd, string name, int controlType, Picker_element_detail message);

        void ClearState();

        string GenerateElementInformation(IntPtr hWnd, IntPtr mainWindowHandle, IUIElement element);

        /// <summary>
        /// The point is passed by ref, so the caller's own variable can be overwritten with the
        /// adjusted value.
        /// </summary>
        void ModifyPointBasedOnScale(IntPtr hWnd, ref Point point);
    }
}
