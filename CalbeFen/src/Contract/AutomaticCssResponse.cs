using Newtonsoft.Json;
using System.Collections.Generic;

namespace CalbeFen.Contract
{
    /// <summary>
    /// Response carrying a list of Marks under its notificationType.
    /// </summary>
    public class AutomaticCssResponse
    {
        public int notificationType { get; set; }
        public IList<Marks> marks { get; set; }
    }
}
