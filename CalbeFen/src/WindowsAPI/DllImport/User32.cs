using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using CalbeFen.WindowsAPI.Const;

namespace CalbeFen.WindowsAPI.DllImport
{
    /// <summary>
    /// user32 declarations for the input hooks and window lookups.
    /// </summary>
    public static class User32
    {
        /// <summary>
        /// The mouse message codes of EventConstants.
        /// </summary>
        public class WindowMessage : EventConstants
        {
        }

        /// <summary>
        /// Returns the hook handle, or 0 on failure. The lpfn delegate must stay referenced until
        /// the hook is removed, or the garbage collector can free it while Windows still calls it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, int dwThreadId);

        [DllImport("user32.dll")]
        public static extern bool UnhookWindowsHookEx(int idHook);

        [DllImport("user32.dll")]
        public static extern int CallNextHookEx(int idHook, int nCode, int wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern IntPtr GetParent(IntPtr hWnd);

        /// <summary>
        /// gaFlags: 1 gives the parent, 2 the root window, 3 the root owner.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr WindowFromPoint(Point point);

        [DllImport("user32.dll")]
        public static extern IntPtr GetShellWindow();

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    }
}
