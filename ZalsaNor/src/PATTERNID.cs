namespace ZalsaNor
{
    /// <summary>
    /// UI Automation pattern ids.
    /// </summary>
    public enum PATTERNID
    {
        LegacyIAccessibleId = 10018
    }
}
