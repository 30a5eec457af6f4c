namespace CalbeFen.Observer
{
    /// <summary>
    /// Order defines the values because they are implicit.
    /// </summary>
    public enum SystemEventType
    {
        PowerModeChanged = 0,
        DisplaySettingsChanging = 1,
        DisplaySettingsChanged = 2,
        Keyboard = 3,
        Mouse = 4,
        ForegroundChanged = 5,
        MinimizeStart = 6,
        MinimizeEnd = 7,
        ObjectDestroy = 8,
        ObjectHide = 9,
        LocationChanged = 10,
        WindowTitle = 11,
        Reorder = 12,
        FocusChanged = 13,
        NetworkAvailabilityChanged = 14

    }
}
