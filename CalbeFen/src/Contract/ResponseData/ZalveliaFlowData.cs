/*
 * A flow notification whose JSON keys are fixed by JsonProperty, so the C# names can change
 * without changing the wire format.
 */
using Newtonsoft.Json;
using CalbeFen.Contract.RequestData;

namespace CalbeFen.Contract.ResponseData
{
    public class ZalveliaFlowData
    {
        [JsonProperty("notificationType")]
        public int NotificationType { get; set; }

        [JsonProperty("className")]
        public string ClassName { get; set; }

        [JsonProperty("process")]
        public string Process { get; set; }

        [JsonProperty("flow")]
        public string Flow { get; set; }

        /// <summary>
        /// Every new instance starts tagged with the WFXFLOW_DATA message code, so callers only
        /// fill in class, process and flow.
        /// </summary>
        public ZalveliaFlowData()
        {
            NotificationType = (int)Message.WFXFLOW_DATA;
        }
    }
}
