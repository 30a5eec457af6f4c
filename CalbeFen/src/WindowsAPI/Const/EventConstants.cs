namespace CalbeFen.WindowsAPI.Const
{
    public class EventConstants
    {
        /// <summary>
        /// WinEvent codes from 0x8000 up are object events; those below are system events.
        /// </summary>
        public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        // The movement or resizing of a window has finished. This event is sent by the system, never by servers. When a window begins a move or size sequence, the system sends EVENT_SYSTEM_MOVESIZESTART once.
        public const uint EVENT_SYSTEM_MOVESIZEEND = 0x000B;

        // Indicates that a window is about to become the foreground window. This event informs clients that the foreground window is about to transition to a different thread. 
        // The system sends this notification before a window becomes the foreground window. 
        // This event is only sent if the window's thread was not already the foreground thread. 
        // If the window's thread is already in the foreground, no winevents are sent. 
        // When the Windows framework receives this event, the framework does not notify the corresponding Microsoft Active Accessibility servers. 
        // Instead, the framework waits until the foreground window actually changes, and then it notifies the servers with a EVENT_SYSTEM_FOREGROUND event.
        public const uint EVENT_SYSTEM_FOREGROUND = 3;


        public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
        public const uint EVENT_OBJECT_DESTROY = 0x8001;
        public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
        public const uint EVENT_OBJECT_HIDE = 0x8003;
        public const uint EVENT_OBJECT_SHOW = 0x8002;

        /// <summary>
        /// Hook ids for low-level keyboard and mouse hooks.
        /// </summary>
        public const int WH_KEYBOARD_LL = 13;
        public const int WM_KEYUP = 0x0101;

        public const int WH_MOUSE_LL = 14;
        /// <summary>
        /// Mouse message codes, matched against the message passed to the low-level mouse hook.
        /// </summary>
        public const int WM_MOUSEMOVE = 0x200;
        public const int WM_LBUTTONDOWN = 0x201;
        public const int WM_RBUTTONDOWN = 0x204;
        public const int WM_MBUTTONDOWN = 0x207;
        public const int WM_LBUTTONUP = 0x202;
        public const int WM_RBUTTONUP = 0x205;
        public const int WM_MBUTTONUP = 0x208;
        public const int WM_LBUTTONDBLCLK = 0x203;
        public const int WM_RBUTTONDBLCLK = 0x206;
        public const int WM_MBUTTONDBLCLK = 0x209;
        public const int WM_MOUSEWHEEL = 0x020A;

        public const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
        /// <summary>
        /// Ancestor flag that asks for the top-level window of a given window.
        /// </summary>
        public const int GA_ROOT = 2;
        /// <summary>
        /// Declared as int while the other event codes are uint, so comparing it with a uint event
        /// code needs a cast.
        /// </summary>
        public const int EVENT_OBJECT_REORDER = 0x8004;
        public const int EVENT_OBJECT_FOCUS = 0x8005;

        public const int EVENT_SYSTEM_MENUSTART = 4;
        public const uint EVENT_SYSTEM_MENUPOPUPSTART = 6;
    }

    class WindowStyles
    {
        internal const int GWL_STYLE = -16;
        /// <summary>
        /// A window whose style has this bit set is a child window and not a top-level one.
        /// </summary>
        internal const uint WS_CHILD = 0x40000000; //child window
    }
}
