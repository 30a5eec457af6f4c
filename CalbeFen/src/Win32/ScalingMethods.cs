using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CalbeFen.Win32
{
    /// <summary>
    /// Monitor and per-monitor DPI declarations.
    /// </summary>
    public static class ScalingMethods
    {
        public enum DpiType
        {
            MDT_EFFECTIVE_DPI = 0,
            MDT_ANGULAR_DPI = 1,
            MDT_RAW_DPI = 2
        }

        [DllImport("user32.dll")]
        public static extern IntPtr MonitorFromPoint(Point pt, int dwFlags);

        /// <summary>
        /// Returns an HRESULT, 0 on success. Needs Windows 8.1 or later, and the DPI reported
        /// depends on the process's DPI awareness.
        /// </summary>
        [DllImport("shcore.dll")]
        public static extern int GetDpiForMonitor(IntPtr hmonitor, DpiType dpiType, out uint dpiX, out uint dpiY);

        public static int GetTargetWindowSize(IntPtr hwnd, out NativeMethods.RECT rc, out int len, out int bre)
        {
            return CommonUtil.GetTargetWindowSize(hwnd, out rc, out len, out bre);
        }
    }
}
