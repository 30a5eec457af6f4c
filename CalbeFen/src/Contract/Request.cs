/*
 * Describes one element-lookup request as a JSON-mapped set of properties: identity hints such as
 * automation id, name and class, the element's rectangle, window and process context, and lookup
 * flags. A request can hold further requests (next selector, alternative selectors, multi-find
 * entries, CSS variants), so one instance may be the root of a tree. Two helpers sit on top of the
 * data: a compact text summary of the identity hints and a shallow copy.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Newtonsoft.Json;

namespace CalbeFen.Contract
{
    public class Request
    {
        public int[] completion_actions { get; set; }
        public string automation_id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public int[] runtime_id { get; set; }
        public int step { get; set; }
        public int rect_top { get; set; }
        public int rect_right { get; set; }
        public int rect_bottom { get; set; }
        public int rect_left { get; set; }
        public int control_type_id { get; set; }
        public int lookup_id { get; set; }
        public bool is_display_selector_flow { get; set; }
        public bool lookup_first_element { get; set; }
        public int lookup_scope { get; set; }
        public bool is_element_stable { get; set; }
        public string wnd_handle { get; set; }
        public int processId { get; set; }
        [JsonProperty("attributes")]
        public List<AdditionalProperty> attributes { get; set; }
        public string native_finder_version { get; set; }
        public string active_window { get; set; }
        public string flow_id { get; set; }
        public string finder_request_id { get; set; }
        public string content_type { get; set; }
        /// <summary>
        /// Chained and nested requests make the type recursive, so any walk over them has to stop
        /// at null references.
        /// </summary>
        public Request next_desktop_selector { get; set; }
        public int child_index { get; set; }
        public List<Request> or_selectors { get; set; }
        public string nativeMethod { get; set; }
        public string frameId { get; set; }

        /// <summary>
        /// web/desktop/mobile
        /// </summary>
        public string accessibilityType { get; set; }

        public string request_initiator { get; set; }
        public Request[] multi_find_request { get; set; }
        public int multifind_treewalk_gap { get; set; }
        public string control_type { get; set; }
        public bool isTreeWalkEnabled { get; set; }
        public bool isEditor { get; set; }
        public bool isValidationTip { get; set; }
        public string class_name { get; set; }
        public string help_text { get; set; }
        public bool isTemplateMatchingEnabled { get; set; }
        public string sapScriptingType { get; set; }
        public string traversal_path { get; set; }
        public string find_first_traversal_path { get; set; }
        public bool isDelayNeeded { get; set; }
        public bool bringTargetAppToForeground { get; set; }
        public Request automated_css_selectors { get; set; }
        public bool isAutomaticCssSelectorRequest { get; set; }
        public Request cssRequest { get; set; }
        [JsonProperty("filters")]
        public List<AdditionalProperty> filters { get; set; }
        public string processName { get; set; }
        public string value_pattern { get; set; }

        /// <summary>
        /// Joins only the non-empty identity hints, in a fixed order, with ", ". Example:
        /// automation_id "btnOk", an empty name, class_name "Button" and a null help_text give
        /// "automation_id=btnOk, class_name=Button"; when all four are empty the result is an empty
        /// string.
        /// </summary>
        public string GetPropertiesShortView()
        {
            List<string> items = new List<string>();

            if (!string.IsNullOrEmpty(automation_id))
                items.Add("automation_id=" + automation_id);
            if (!string.IsNullOrEmpty(name))
                items.Add("name=" + name);
            if (!string.IsNullOrEmpty(class_name))
                items.Add("class_name=" + class_name);
            if (!string.IsNullOrEmpty(help_text))
                items.Add("help_text=" + help_text);

            return string.Join(", ", items);
        }

        /// <summary>
        /// MemberwiseClone copies one level deep, so arrays, lists and nested Request objects are
        /// shared with the source. Editing attributes or or_selectors in place on the copy also
        /// changes the original; assign new instances to separate them.
        /// </summary>
        public Request Clone()
        {
            return MemberwiseClone() as Request;
        }
    }

    public class AdditionalProperty
    {
        public string attribute { get; set; }
        public string value { get; set; }
        public string type { get; set; }
    }
}
