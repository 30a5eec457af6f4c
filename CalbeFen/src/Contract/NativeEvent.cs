namespace CalbeFen.Contract
{
    /// <summary>
    /// Point event payload whose result tag defaults to "native_event".
    /// </summary>
    public class NativeEvent
    {
        public int x;
        public int y;
        public string type;
        public string desktop_picker_result = "native_event";
    }
}
