/*
 * Result and notification shapes returned to the caller and serialized with Newtonsoft.Json.
 * Several types carry desktop_picker_result as a common result text. Screen geometry appears
 * either as top, left, height and width integers or as window and screen bounds in WindowBounds.
 * StepCompletionResponse carries a subset of Response's fields, all as properties except its
 * result text, while Response declares its result text and five integers as public fields.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace CalbeFen.Contract
{
    public class Response
    {
        public int app_height { get; set; }
        public int app_width { get; set; }
        public int step { get; set; }
        public string flow_id { get; set; }
        /// <summary>
        /// Newtonsoft.Json writes and reads public fields by default just as it does properties, so
        /// this field and the integers declared beside it still appear in the JSON.
        /// </summary>
        public string desktop_picker_result;
        public string image_path { get; set; }
        public int height, width, top, left, actionItem;
        /// <summary>
        /// Returns only the raw result text, which is null if it was never set, so logging or
        /// concatenating a Response shows that text and none of the geometry.
        /// </summary>
        public override string ToString()
        {
            return desktop_picker_result;
        }
        public IList<Marks> marks { get; set; }
        public int desktop_element_top { get; set; }
        public int desktop_element_left { get; set; }
    }

    public class StepCompletionResponse
    {
        public int app_height { get; set; }
        public int app_width { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public int top { get; set; }
        public int left { get; set; }
        public int actionItem { get; set; }
        public int step { get; set; }
        public string flow_id { get; set; }

        public string desktop_picker_result;
    }

    public class Marks
    {
        public string attribute { get; set; }
        public string value { get; set; }
    }

    public class WindowDetails
    {
        /// <summary>
        /// The active window should be updated after foreground match or when new WND is created.
        /// </summary>
        public bool is_window_changed { get; set; }
        public string title { get; set; }
        public int wnd_handle { get; set; }
    }

    /// <summary>
    /// A later response shape that reports the root rectangle as four edges instead of top, left,
    /// height and width. It adds status, message and window details alongside the id of the finder
    /// request it answers.
    /// </summary>
    public class ResponseV1
    {
        public string desktop_picker_result;
        public IList<MarksV1> marksHierarchy { get; set; }
        public int RootLeft { get; set; }
        public int RootRight { get; set; }
        public int RootTop { get; set; }
        public int RootBottom { get; set; }
        public int step { get; set; }
        public string wnd_handle { get; set; }
        public int processId { get; set; }
        public int status { get; set; }
        public string flow_id { get; set; }
        public WindowDetails window_details { get; set; }
        public string finder_request_id { get; set; }
        /// <summary>
        /// This flag is to identify if the finderResponse is the final response and no follow up response will be received
        /// in any cases (secondary/desktop finder).
        /// </summary>
        public bool isFinalResult { get; set; }
        public string message { get; set; }
    }

    public class PopUpNotification
    {
        public string desktop_picker_result { get; set; }
        public int isPopUp { get; set; }
    }
    public class SegmentationResponse
    {
        public string desktop_picker_result { get; set; }
        public bool segmentation_key_required { get; set; }
        public string segmentation_page_id { get; set; }
    }

    public class WindowTitleResponse
    {
        public string desktop_picker_result { get; set; }
        public string window_title { get; set; }
    }
    /// <summary>
    /// The request names a screen region. The response echoes that region and adds image data,
    /// given both as a path and as a string, together with the image dimensions and the window
    /// bounds.
    /// </summary>
    public class ElementAgnosticContentRequest
    {
        public int top { get; set; }
        public int left { get; set; }
        public int height { get; set; }
        public int width { get; set; }
    }

    public class ElementAgnosticContentResponse
    {
        public int top { get; set; }
        public int left { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public int image_height { get; set; }
        public int image_width { get; set; }
        public string image_path { get; set; }
        public string image { get; set; }
        public string desktop_picker_result { get; set; }
        public WindowBounds window_bounds { get; set; }
    }

    public class SystemData
    {
        public int notificationType { get; set; }
        public string locale { get; set; }
        public string platform { get; set; }
    }
    /// <summary>
    /// Groups the target window's edges with the screen size both before and after scaling, plus
    /// scale-unaware window coordinates, so a receiver gets both coordinate spaces in one object.
    /// </summary>
    public class WindowBounds
    {
        public int targetWindowRight { get; set; }
        public int targetWindowTop { get; set; }
        public int targetWindowLeft { get; set; }
        public int targetWindowBottom { get; set; }
        public int scaledScreenHeight { get; set; }
    public int scaledScreenWidth { get; set; }
        public int originalScreenHeight { get; set; }
        public int originalScreenWidth { get; set; }
        public int activeWindowTop { get; set; }
        public int activeWindowLeft { get; set; }
        public int scaleUnawareWindowLeft { get; set; }
        public int scaleUnawareWindowTop { get; set; }
    }
}
