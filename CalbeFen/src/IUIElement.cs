using System;
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen.Contract;
using CalbeFen.Win32;

namespace CalbeFen
{
    /// <summary>
    /// Abstraction over a UI element: coordinates, identity, marks and training capture.
    /// </summary>
    public interface IUIElement
    {
        int GetLeft();

        int GetRight();

        int GetTop();

        int GetBottom();

        string GetCurrentID();

        string GetCurrentName();

        string GetCurrentClassName();

        string GetCurrentControlType();

        string GetCurrentLocalizedControlType();

        IList<Marks> GetMarks(IUIAutomationTreeWalker walker, string[] cssSelector, IntPtr winHandle);

        Array GetRunTimeId();

        tagRECT GetBoundingRectangle();

        object getElement();

        /// <summary>
        /// Takes two separate factors, the element's and the window's.
        /// </summary>
        MarksV1 GetMarks(Request request, double scaleFactor, double windowScaleFactor);

        void CollectCVTrainingData(IntPtr hWnd, IUIAutomation automation, IList<Marks> marks, string imagePath,
            NativeMethods.RECT rect, bool treeWalk = false);

        string GetHelpText();
    }
}
