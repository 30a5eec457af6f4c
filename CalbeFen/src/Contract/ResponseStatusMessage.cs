namespace CalbeFen.Contract
{
    /// <summary>
    /// User-facing error text.
    /// </summary>
    public static class ResponseStatusMessage
    {
        public const string ErrAccessibilityNotEnabled = "Application accessibility is not enabled";
        public const string ErrGeneric = "Taldabex Player encountered an internal error. Please contact support for assistance";
    }
}
