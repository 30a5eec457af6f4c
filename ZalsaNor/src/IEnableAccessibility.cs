using System;

namespace ZalsaNor
{
    /// <summary>
    /// Provides mechanism to enable UI automation tree infrastructure and clear the accessibility;
    /// </summary>
    public interface IEnableAccessibility
    {
        /// <summary>
        /// Enable accessibility against the given window handle of the element
        /// </summary>
        /// <param name="hwnd">window handle associated with the element</param>
        void EnableAccessibility(IntPtr hwnd);

        /// <summary>
        /// ReEnable accessibility for the element if accessibility is not enabled or fix accessibility for WPF
        /// </summary>
        /// <param name="hwnd">window handle associated with which to fix accessibility</param>
        void ReEnableAccessibility(IntPtr hwnd);

        /// <summary>
        /// Clears already accessibility enabled for the element
        /// </summary>
        /// <param name="hwnd">window handle associated with the element</param>
        void ClearAccessibilityPublic(IntPtr hwnd);
    }
}
