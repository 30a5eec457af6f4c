namespace CalbeFen.Contract
{
    /// <summary>
    /// A type/value pair, both held as strings.
    /// </summary>
    public class Parameters
    {
        public string type { get; set; }
        public string value { get; set; }
    }
}
