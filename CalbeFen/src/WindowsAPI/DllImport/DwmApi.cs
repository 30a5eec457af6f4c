using System;
using System.Runtime.InteropServices;
using CalbeFen.WindowsAPI.Struct;

namespace CalbeFen.WindowsAPI.DllImport
{
    internal static class DwmApi
    {
        /// <summary>
        /// Returns an HRESULT that callers must check themselves.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmGetWindowAttribute")]
        internal static extern int DwmGetWindowAttribute(
            IntPtr hwnd,
            [In] int dwAttribute,
            out RECT pvAttribute,
            int cbAttribute);
    }
}
