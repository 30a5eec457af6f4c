using CalbeFen.WindowsAPI.Const;

namespace CalbeFen.WindowsAPI.Enum
{
    public enum ProcessEvents : uint
    {
        /// <summary>
        /// The value comes from EventConstants, so the two change together.
        /// </summary>
        EVENT_SYSTEM_FOREGROUND = EventConstants.EVENT_SYSTEM_FOREGROUND
    }
}
