using System;

namespace CalbeFen.WindowsAPI.DllImport
{
    /// <summary>
    /// Signature of a low-level mouse hook callback.
    /// </summary>
    public delegate IntPtr LowLevelMouseProc(int nCode, IntPtr wParam, IntPtr lParam);
}
