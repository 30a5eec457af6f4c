using System;

namespace CalbeFen.Contract.ResponseData
{
    /// <summary>
    /// Common payload for input events. The keyboard and mouse subclasses reuse it so both travel
    /// in the same shape.
    /// </summary>
    public class IOEventMessage
    {
        public string UUID { get; set; }
        public int notificationType { get; set; }
        public string processName { get; set; }
        public int processId { get; set; }
        public IntPtr wndHndle { get; set; }
        public int userAction { get; set; }
        public string nativeMethod { get; set; }
        public string desktop_picker_result { get; set; }
    }

    public class KeyboardEventMessage : IOEventMessage // in case model for Keyboard is different from IOEvent change the inheritance
    {
    }

    /// <summary>
    /// Adds the pointer position, and the process id found at that point, which may differ from
    /// processId.
    /// </summary>
    public class MouseEventMessage : IOEventMessage // in case model for Mouse is different from IOEvent change the inheritance
    {
        public int xPos { get; set; }
        public int yPos { get; set; }
        public int processIdFromPoint { get; set; }
    }
}
