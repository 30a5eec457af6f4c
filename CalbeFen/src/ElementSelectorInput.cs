/*
 * Plain property bag that groups a UI element, a screen point, a window handle and three string or
 * flag settings, with no logic of its own.
 */
using System;
using UIAutomationClient;

namespace CalbeFen
{
    public class ElementSelectorInput
    {
        public IUIElement Element { get; set; }
        public tagPOINT Point { get; set; }
        public IntPtr Handle { get; set; }
        public string SelectorAlgo { get; set; }
        public bool IsHigherScaleAlgo { get; set; }
        public string AccessibilityType { get; set; }
    }
}
