using System;
using CalbeFen.Contract;

namespace RalteZo
{
    public static class ZalveliaUrlFlowParser
    {
        public const string ZalveliaFlowProtocol = "zalveliaflow://";
        
        public static JsonFlowData Parse(string flowUrl)
        {
            var urlParamsStr = flowUrl.Substring(ZalveliaFlowProtocol.Length);
            var urlParts = urlParamsStr.Split('&');
            if (urlParts.Length < 2)
                return null;

            var jsonFlowData = new JsonFlowData();
            foreach (var urlPart in urlParts)
            {
                var keyValue = urlPart.Split('=');
                // Other keys are ignored, and a repeated key keeps its last value.
                switch (keyValue[0])
                {
                    case "flow":
                        jsonFlowData.Flow = keyValue[1];
                        break;
                    case "process":
                        jsonFlowData.Process = keyValue[1];
                        break;
                }
            }

            return jsonFlowData;
        }
    }
}
