/*
 * Plain message shapes with lowercase, underscore-separated property names, each pairing a
 * message_type string with a payload. The payload is either a text message, a picked element's
 * details or an element's position. The element details carry ids, a name, an int type, a bounding
 * rectangle given both as left/right/top/bottom and as height and width, the window handle as a
 * string, and a stability flag. The classes hold no logic, so keeping width equal to right minus
 * left is up to the code that fills them.
 */
using CalbeFen;

namespace CalbeFen
{
    public class Notification
    {
        public string message_type { get; set; }
        public string message { get; set; }
    }



    public class Root_picker_element_detail
    {
        public string message_type { get; set; }
        public Picker_element_detail message { get; set; }
    }

    public class Picker_element_detail
    {
        public string runtime_id { get; set; }
        public string automation_id { get; set; }
        public string name { get; set; }
        public int type { get; set; }
        public int rect_left { get; set; }
        public int rect_right { get; set; }
        public int rect_top { get; set; }
        public int rect_bottom { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public bool is_element_stable { get; set; }
        public int step { get; set; }
        public string wnd_handle { get; set; }
        public int lookup_id { get; set; }
        public string flow_id { get; set; }
        public string active_window { get; set; }
    }


    public class Root_Position_for_element
    {
        public string message_type { get; set; }
        public Position_for_element message { get; set; }
        public string desktop_picker_result { get; set; }
    }


    public class Position_for_element
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }
}
