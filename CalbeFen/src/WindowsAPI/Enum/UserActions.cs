namespace CalbeFen.WindowsAPI.Enum
{
    /// <summary>
    /// User action ids sent as userAction; 1, 2 and 21 are mouse actions, 11 to 13 keyboard ones.
    /// </summary>
    public enum UserActions
    {
        CLICK = 1,
        HOVER = 2,
        KEYENTER = 11,
        KEYTAB = 12,
        KEYESC = 13,
        RIGHTCLICK = 21
    }
}
