using CalbeFen.Model;
using CalbeFen.Ocr.OcrModels;

namespace CalbeFen.Contract.RequestData
{
    /// <summary>
    /// Settings for registering event hooks. Several members use -1 as a "not used" or deregister
    /// marker, so zero is not a neutral default.
    /// </summary>
    public class EventRegistration
    {
        /// <summary>
        /// Pass process id here to be used by the agents to get active window ID using GetActiveWindow.
        /// Omit or pass proecess id as -1 when not required. Also use -1 to deregister.
        /// </summary>
        public int processId { get; set; }

        /// <summary>
        /// Pass native win handle as int here on which to register the event. Off range values being -1, 0, 1, 4, 40667.
        /// </summary>
        public int wnd_handle { get; set; }

        /// <summary>
        /// Pass the event ids to register and deregister for either single item or comma seperated.
        /// </summary>
        public string event_ids { get; set; }

        /// <summary>
        /// Processes for which keycode are to be tracked.
        /// This is an integer array containing process id.
        /// </summary>
        public int[] process_ids { get; set; }


        /// <summary>
        /// Mention the accessibilityType in this field as below for forward compatibility in future.
        /// Accessible Types: web, desktop, mobile.
        /// It is optional now but will be mandated in future.
        /// </summary>
        public string accessibility_Type { get; set; }


        /// <summary>
        /// Pass the unique framId as a key in the mapper received from web context to identify the iframe in which event is registered/Grabbed.
        /// This is internally used to fetch the Element properties
        /// </summary>
        public string frameId { get; set; }

        /// <summary>
        /// This will hold different kind types of notifications to all other agents - 
        /// Monitoring,DesktopOcr, etc.
        /// </summary>
        public Message notificationType { get; set; }

        /// <summary>
        /// The lookup request the registration applies to; it is shallow-copied wherever
        /// Request.Clone is used.
        /// </summary>
        public Request data { get; set; }
        public string content { get; set; }
        public DesktopOcrSettings desktopOcrSettings { get; set; }

        /// <summary>
        /// Information regarding the maximum tree walk distance between each request under multifind.
        /// </summary>
        public int desktopMultiFindTreeWalkGap { get; set; }

        /// <summary>
        /// Common segmentation config required for all the finders.
        /// </summary>
        public SegmentationConfigInput segmentationConfig { get; set; }

        /// <summary>
        /// Flag used to select native method for matching control elements using traversal path.
        /// </summary>
        public bool useTraversalPath { get; set; }

        /// <summary>
        /// Flag used to decide whether use delayed caching is needed, with this flag being false delayed caching is used.
        /// </summary>
        public bool disableAccessibilityAdjustment { get; set; }

        public string shadowCachePopulateAlgo { get; set; }

        public string shadowUiType { get; set; }

        /// <summary>
        /// Flag used to confirm the use of IAccessible Based approach for handling mixed content
        /// </summary>
        public bool entHasContent { get; set; }

        /// <summary>
        /// Flag used to confirm UIA element name property is reliable for generating new selectors if the matched element is different from crum element
        /// </summary>
        public bool isNamePropertyReliable { get; set; }

        /// <summary>
        /// Flag used to dispatch foreground event after element retrieval.
        /// </summary>
        public bool isCustomForegroundEventNeeded { get; set; }

        /// <summary>
        /// List of Window titles which we should exclude while getting the foreground event.
        /// </summary>
        public string[] WindowTitlesToExclude { get; set; }

        /// <summary>
        /// Flag used to scale the coordinates of Java elements to Screen.
        /// </summary>
        public bool isJavaCustomScalingRequired { get; set; }

        /// <summary>
        /// This is a workaround to ignore unwanted structural change events which cause MCI/Smart-layout Failures in SEGMENTATION.
        /// There needs to be a proper fix later.
        /// </summary>
        public bool ignoreStructureChangeEvent { get; set; }

        /// <summary>
        /// In some cases not able to capture the Flow and Not able to get the focused WindowHandle in FocusChanged Event,returning the DesktopWnd irrespective of the FocusedWindowHandle causing Desktop Common flow.
        /// This is a temporary fix until the complete investigation.
        /// </summary>
        public bool ignoreFocusEventForSegmentation { get; set; }

        /// <summary>
        /// Information regarding the maximum tree walk depth level for an FE request.
        /// </summary>
        public int treeDepthLevel { get; set; }

        /// <summary>
        /// To filter unimportant elements during selector generation and distant tracking.
        /// </summary>
        public bool filterUnImportantElements { get; set; }


        public bool useDataItemCheckForExcel { get; set; }        
    }
}
