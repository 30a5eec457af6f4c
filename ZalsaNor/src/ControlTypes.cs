namespace ZalsaNor
{
    /// <summary>
    /// UI Automation control type ids; an Excel cell is a data item.
    /// </summary>
    public static class ControlTypes
    {
        public const int Hyperlink = 50005;
        public const int Cell = 50029;
    }
}
