using System;
using System.Runtime.InteropServices;

namespace CalbeFen.WindowsAPI.Struct
{
    /// <summary>
    /// KBDLLHOOKSTRUCT, the data of a low-level keyboard hook event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyboardHookStruct
    {
        public int vkCode;
        public int scanCode;
        public int flags;
        public int time;
        public IntPtr dwExtraInfo;
    }
}
