namespace CalbeFen.WindowsAPI.Enum
{
    public enum MouseEventType
    {
        /// <summary>
        /// None is 0, the value of an unset field.
        /// </summary>
        None,
        MouseDown,
        MouseUp,
        MouseMove,
        DoubleClick,
        MouseWheel
    }
}
