/*
 * Holds an algorithm label, "Default" unless set, and a count of found elements.
 */
namespace CalbeFen
{
    public class FinderTraceData
    {
        public string Algorithm { get; set; } = "Default";

        public int FoundElementCount { get; set; } = 0;
    }
}
