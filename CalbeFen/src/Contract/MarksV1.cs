namespace CalbeFen.Contract
{
    /// <summary>
    /// Element descriptor. The p_, ns_ and ps_ groups repeat the same name, automation id, control
    /// type and type fields for related elements.
    /// </summary>
    public class MarksV1 : Request
    {
        public int control_type { get; set; }
        public string index { get; set; }
        public string automation_id { get; set; }
        public string control_type_name { get; set; }
        public string class_name { get; set; }
        public string name { get; set; }
        public string framework_id { get; set; }
        public string help_text { get; set; }
        public int rect_top { get; set; }
        public int rect_right { get; set; }
        public int rect_bottom { get; set; }
        public int rect_left { get; set; }
        public string aria_role { get; set; }
        public string type { get; set; }
        public string p_name { get; set; }
        public string p_automation_id { get; set; }
        public string p_control_type { get; set; }
        public string p_type { get; set; }
        public string ns_name { get; set; }
        public string ns_automation_id { get; set; }
        public string ns_control_type { get; set; }
        public string ns_type { get; set; }
        public string ps_name { get; set; }
        public string ps_automation_id { get; set; }
        public string ps_control_type { get; set; }
        public string ps_type { get; set; }
        /// <summary>
        /// The runtime_id array is null unless it has been set.
        /// </summary>
        public int[] runtime_id { get; set; }
        public int lookup_id { get; set; }
        public string active_window { get; set; }
        public string flow_id { get; set; }
        /// <summary>
        /// is_enabled and is_offscreen are strings, not booleans, as exchanged in the JSON.
        /// </summary>
        public string is_enabled { get; set; }
        public string is_offscreen { get; set; }
        public string value_pattern { get; set; }
        public string element_text { get; set; }
        public string p_index { get; set; }
    }

}
