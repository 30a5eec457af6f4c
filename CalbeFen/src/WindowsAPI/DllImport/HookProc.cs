using System;

namespace CalbeFen.WindowsAPI.DllImport
{
    /// <summary>
    /// Signature of the low-level keyboard and mouse hook callbacks.
    /// </summary>
    public delegate int HookProc(int nCode, int wParam, IntPtr lParam);
}
