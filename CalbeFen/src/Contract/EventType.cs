namespace CalbeFen.Contract
{
    /// <summary>
    /// Numbers are sent as notificationType in JSON, so existing values must not change; 2 is
    /// unused.
    /// </summary>
    public enum EventType
    {
        WindowLocationChanged = 1,
        WindowHidden = 3,
        HandleClosed = 4,
        Healthy = 5,
        InternetDown = 6,
        InternetUp = 7,
        DisplayChanging = 8,
        DisplayChanged = 9,
        PowerSuspend = 10,
        PowerResume = 11,
        UserActions = 12,
        Finder = 13,
        WindowTitleChanged = 14,
        ForegroundWindowChanged = 15,
        MinimizedWindowOpened = 16,
        WindowMinimized = 17,
        SystemData = 18,
        LogFromNative = 19,
        MouseClick = 20,
        ControlClicked = 21,
        RestartPlayer = 22,
        AppDetais = 23,
        SegOcr = 24,
        TreeWalk = 25,
        TemplateMatchInformation = 26,
        PageChanged = 27,
        InitLog = 28, 
        AutomaticCss = 29,
        LaunchFlow = 30,
        ShadowUICache = 31,
        ProcessExited = 32
    }
}
