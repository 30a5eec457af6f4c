using System.Runtime.InteropServices;

namespace CalbeFen.WindowsAPI.Struct
{
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        /// <summary>
        /// Same layout as NativeMethods.RECT, but it is a separate type.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
