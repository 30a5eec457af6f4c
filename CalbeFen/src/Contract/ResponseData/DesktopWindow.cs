/*
 * Snapshot of desktop context: the foreground window's class, title and bounds, the explorer
 * process id, the shell handle as a string, and two sizes.
 */
using CalbeFen.WindowsAPI.Struct;

namespace CalbeFen.Contract.ResponseData
{
    public class DesktopWindow
    {
        public string foregroundWindowClass { get; set; }
        public string foregroundWindowTitle { get; set; }
        public int explorerProcessId { get; set; }
        public string desktopShellHandle { get; set; }
        public RECT foregroundWindowBounds { get; set; }
        public int length { get; set; }
        public int width { get; set; }
    }
}
