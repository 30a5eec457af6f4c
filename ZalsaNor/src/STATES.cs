namespace ZalsaNor
{
    /// <summary>
    /// Accessible object state bits, as the legacy IAccessible pattern reports them.
    /// </summary>
    public enum STATES : uint
    {
        FOCUSED = 0x4
    }
}
