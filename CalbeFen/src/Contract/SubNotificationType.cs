namespace CalbeFen.Contract
{
    /// <summary>
    /// Sent as subNotificationType and shows which hook produced the event.
    /// </summary>
    public enum SubNotificationType
    {
        WinHookEvent = 1,
        MouseHookEvent = 2
    }
}
