/*
 * Contract for enabling accessibility on a window, given its handle and process id.
 */
using System;

namespace ZalsaNor
{
    public interface IAccessibilityUtil
    {
        void EnableAccessibility(IntPtr hwnd, int targetProcessId);
    }
}
