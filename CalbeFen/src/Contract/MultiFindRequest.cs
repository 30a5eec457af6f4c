using System;
using System.Collections.Generic;
using UIAutomationClient;

namespace CalbeFen.Contract
{
    /// <summary>
    /// State of a multi-element lookup. The element lists are live UI Automation objects, not JSON
    /// data.
    /// </summary>
    public class MultiFindRequest
    {
        public Request request { get; set; }
        public string response { get; set; }
        public List<IUIAutomationElement> temp_possibles { get; set; }
        public List<IUIAutomationElement> final_possibles { get; set; }
        public string transaction_id { get; set; }
        public string wnd_handle { get; set; }
        public Int32 process_id { get; set; }
    }
}
