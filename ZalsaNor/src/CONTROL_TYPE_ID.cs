namespace ZalsaNor
{
    public enum CONTROL_TYPE_ID
    {
        /// <summary>
        /// The value comes from FinderConstants.CustomControlType; this is the only member.
        /// </summary>
        UIA_CustomControlTypeId = FinderConstants.CustomControlType
    }
}
