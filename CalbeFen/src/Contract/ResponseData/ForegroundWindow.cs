/*
 * Notification payload describing a foreground window. It holds the window's title, class, process
 * and two handles, its position and size, the cursor position, optional bounds and desktop
 * details, an event version and a scale factor.
 */
using System;

namespace CalbeFen.Contract.ResponseData
{
    public class ForegroundWindow
    {
        public string UUID { get; set; }
        public int notificationType { get; set; }
        public int subNotificationType { get; set; }
        public string windowTitle { get; set; }
        public string className { get; set; }
        public string processName { get; set; }
        public int processId { get; set; }
        /// <summary>
        /// The JSON key follows this spelling, since the property name is serialized exactly as
        /// written.
        /// </summary>
        public IntPtr wndHndle { get; set; }
        public IntPtr currentForegroundHandle { get; set; }
        public int xPos { get; set; }
        public int yPos { get; set; }
        public int cursorXPosition { get; set; }
        public int cursorYPosition { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public WindowBounds bounds { get; set; }
        public bool isNWInForeground { get; set; }
        public string installPath { get; set; }
        public string controlType { get; set; }
        public string controlName { get; set; }
        public DesktopWindow desktopWindow { get; set; }
        public int eventVersion { get; set; }
        public double windowScaleFactor { get; set; }
    }
}
