using System;

namespace ZalsaNor
{
    /// <summary>
    /// Enables accessibility on a window given only its handle.
    /// </summary>
    public interface IEnableAccessibility
    {
        void EnableAccessibility(IntPtr hwnd);
    }
}
