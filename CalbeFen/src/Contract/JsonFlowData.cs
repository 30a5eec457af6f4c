using System;
namespace CalbeFen.Contract
{
    /// <summary>
    /// Flow payload for a process, timestamped with local time at construction.
    /// </summary>
    public class JsonFlowData
    {
        public string Process { get; set; }
        public string Flow { get; set; }
        public DateTime Created { get; set; }

        public JsonFlowData()
        {
            Created = DateTime.Now;
        }
        
        /// <summary>
        /// Valid only when both Process and Flow are non-null; empty strings still pass.
        /// </summary>
        public bool Validate()
        {
            return Process != null && Flow != null;
        }

        public override string ToString()
        {
            return "JsonFlowData[flow=" + Flow + ", process=" + Process + "]";
        }
    }
}
