using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace CalbeFen.Win32
{
    /// <summary>
    /// user32 and dwmapi declarations for window geometry, placement, titles and the cursor.
    /// </summary>
    public static class NativeMethods
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            /// <summary>
            /// Right and Bottom are exclusive edges, so the width is Right - Left.
            /// </summary>
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// rcNormalPosition is read and written through Rectangle's X, Y, Width and Height, which
        /// hold the native left, top, right and bottom.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WINDOWPLACEMENT
        {
            /// <summary>
            /// Must be set to Marshal.SizeOf(typeof(WINDOWPLACEMENT)) before GetWindowPlacement or
            /// SetWindowPlacement, which fail otherwise.
            /// </summary>
            public int length;
            public int flags;
            public ShowWindowCommands showCmd;
            public Point ptMinPosition;
            public Point ptMaxPosition;
            public Rectangle rcNormalPosition;
        }

        /// <summary>
        /// Only two values are named. GetWindowPlacement can return others, such as 2 for
        /// minimized, which come through as unnamed values.
        /// </summary>
        public enum ShowWindowCommands
        {
            Normal = 1,
            ShowMaximized = 3
        }

        /// <summary>
        /// Inside NativeMethods this name hides System.IServiceProvider, which is a different,
        /// managed interface.
        /// </summary>
        [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IServiceProvider
        {
            void QueryService(ref Guid guidService, ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        }

        /// <summary>
        /// None of these imports sets SetLastError, so Marshal.GetLastWin32Error does not report
        /// their failures.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        /// <summary>
        /// The return value is the thread id; the process id comes back through the out argument.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out int lpdwProcessId);

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// Returns an HRESULT, 0 on success; ppvObject receives the interface named by riid.
        /// </summary>
        [DllImport("oleacc.dll")]
        public static extern int AccessibleObjectFromWindow(IntPtr hwnd, uint dwObjectID, ref Guid riid, [In, Out, MarshalAs(UnmanagedType.IUnknown)] ref object ppvObject);

        public static int GetWindowProcessID(IntPtr hwnd)
        {
            GetWindowThreadProcessId(hwnd, out int pid);
            return pid;
        }

        /// <summary>
        /// The 4-argument form for the frame; the offsets are those of the frame inside the window
        /// rectangle, and the caption height is the system's.
        /// </summary>
        public static int GetTargetWindowSize(IntPtr hwnd, out RECT rc, out int topYOffset, out int leftXOffset, out int captionHeight)
        {
            int showCmd = CommonUtil.GetTargetWindowSize(hwnd, out rc, out _, out _);
            GetWindowRect(hwnd, out RECT window);
            // For example, a frame top of 108 in a window rectangle whose top is 100 gives 8.
            topYOffset = rc.Top - window.Top;
            leftXOffset = rc.Left - window.Left;
            // This is the system-wide caption height, so it is the same for windows with no
            // caption or a custom one.
            captionHeight = System.Windows.Forms.SystemInformation.CaptionHeight;
            return showCmd;
        }

        /// <summary>
        /// Exported only from Windows 8.1 on; on older systems the call throws
        /// EntryPointNotFoundException.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool LogicalToPhysicalPointForPerMonitorDPI(IntPtr hWnd, out Point lpPoint);

        [DllImport("user32.dll")]
        public static extern bool GetWindowPlacement(IntPtr hWnd, ref WINDOWPLACEMENT lpwndpl);

        /// <summary>
        /// cbAttribute must be the byte size of RECT, 16. The result is an HRESULT, 0 on success.
        /// </summary>
        [DllImport("dwmapi.dll")]
        public static extern int DwmGetWindowAttribute(IntPtr hwnd, int dwAttribute, out RECT pvAttribute, int cbAttribute);

        /// <summary>
        /// nMaxCount includes the terminating null, so a builder of capacity n gets at most n - 1
        /// characters. The return is the length copied, and 0 means no title or a failure.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        public static extern bool GetCursorPos(out Point lpPoint);
    }
}
