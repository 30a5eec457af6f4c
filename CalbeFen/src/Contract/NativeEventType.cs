namespace CalbeFen.Contract
{
    /// <summary>
    /// String values used for NativeEvent.type.
    /// </summary>
    public class NativeEventType
    {
        public const string CLICK = "click";
        public const string MOUSEOVER = "mouseover";
    }
}
