using System;
using System.Runtime.InteropServices;

namespace CalbeFen.WindowsAPI.Struct
{
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int x;
        public int y;
    }

    /// <summary>
    /// MSLLHOOKSTRUCT, the data of a low-level mouse hook event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MouseLLHookStruct
    {
        public POINT pt;
        public int mouseData;
        public int flags;
        public int time;
        public IntPtr dwExtraInfo;
    }
}
