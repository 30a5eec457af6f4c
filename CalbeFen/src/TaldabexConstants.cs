/*
 * String keys, enum indexes, numeric codes and Win32 window constants are gathered here as shared
 * values. The const members are compiled into the code that uses them, so changing one needs that
 * code rebuilt. The static readonly members are read at run time.
 */
namespace CalbeFen
{
    public class TaldabexConstants
    {
        /// <summary>
        /// A const rather than static readonly, so it can also be used in switch cases and
        /// attribute arguments.
        /// </summary>
        public const string _splitter = "$#@"; 
        public static readonly string ELEMENT_REPOSITION = "Success - Reposition";
        public static readonly string ELEMENT_NOTFOUND = "Not Found";
        public static readonly string READY_TO_ENGAGE = "Success - Ready";
        public static readonly string POSITION_FOR_ELEMENT = "position_for_element";
        public static readonly string INTERNAL_ERROR = "Error - Internal";                
        /// <summary>
        /// An executable file name, not a path.
        /// </summary>
        public static readonly string TaldabexUpgrader = "TaldabexUpgrader.exe";                
        /// <summary>
        /// These values match the HTTP OK and Internal Server Error status codes.
        /// </summary>
        public const int OK_200 = 200;
        public const int INTERNAL_ERROR_CODE_500 = 500;

        /// <summary>
        /// Values 0 through 27 are unique, so converting any member to a string yields its own name
        /// and no alias.
        /// </summary>
        public enum PROPERTIES
        {
            INDEX = 0,
            AUTOMATION_ID = 1,
            CONTROL_TYPE_NAME = 2,
            CLASS_NAME = 3,
            NAME = 4,
            FRAMEWORK_ID = 5,
            HELP_TEXT = 6,
            RECT_TOP = 7,
            RECT_RIGHT = 8,
            RECT_BOTTOM = 9,
            RECT_LEFT = 10,
            ARIA_ROLE = 11,
            IS_ENABLED = 12,
            IS_OFFSCREEN = 13,                
            VALUE_PATTERN = 14,
            TYPE = 15,
            CULTURE_INFO=16,
            /// <summary>
            /// Request attribute keys, read through their names; they are no positions.
            /// </summary>
            class_name = 17,
            help_text = 18,
            is_enabled = 19,
            is_offscreen = 20,
            value_pattern = 21,
            /// <summary>
            /// The later members continue counting after the lower-case keys instead of restarting,
            /// which keeps every value distinct.
            /// </summary>
            CURRENT_CULTURE = 22,
            Element_Index = 23,
            IsNumberEditorValue = 24,
            IsOffscreen = 25,
            LocalizedControlType = 26,
            UIA_CulturePropertyId = 27
        }        
                
        public static readonly string ELEMENT_NAME = "name";
        public static readonly string ELEMENT_CLASSNAME = "class_name";
        public static readonly string ELEMENT_AUTOMATIONID = "automation_id";
        public static readonly string ELEMENT_TYPE = "type";
        public static readonly string ELEMENT_CONTROL_TYPE = "control_type";
        public static readonly string ELEMENT_HELP_TEXT = "help_text";
        public static readonly string ELEMENT_IS_ENABLED = "is_enabled";
        public static readonly string ELEMENT_IS_OFFSCREEN = "is_offscreen";
        public static readonly string ELEMENT_VALUE_PATTERN = "value_pattern";
        /// <summary>
        /// The constant's name mentions focus, but its key text is "state".
        /// </summary>
        public static readonly string ELEMENT_STATE_FOCUSED = "state";
        public const string SAPGUI = "sapgui";
        public const string JAVA = "java";
        public const string UIAUTOMATION = "uiautomation";
        /// <summary>
        /// This is bound to UIAUTOMATION at compile time, so changing that constant changes the
        /// default as well.
        /// </summary>
        public const string DEFAULT_ACCESSIBILITY = UIAUTOMATION;
        public const string SAPGUISERVER = "sapguiserver";
        /// <summary>
        /// These five keys are the same text as the EditorActions entries for the same operations,
        /// but without the trailing colon.
        /// </summary>
        public const string DESKTOP_GET_ELEMENT_BY_TYPE = "desktop_get_element_by_type";
        public const string DESKTOP_GET_ELEMENT_BY_CONDITION = "desktop_get_element_by_condition";
        public const string DESKTOP_GET_FIRST_ELEMENT_BY_TYPE = "desktop_get_first_element_by_type";
        public const string DESKTOP_GET_ELEMENTS_FOR_MULTIFIND = "desktop_get_elements_for_multifind";
        public const string DESKTOP_GET_ELEMENTS_FOR_MULTIFIND_SEGMENTATION = "desktop_get_elements_for_multifind_segmentation";


        /// <summary>
        /// These three enums use the same layout: index 0 is the name, 1 the automation id, 2 the
        /// control type and 3 the type.
        /// </summary>
        public enum PARENT_PROPERTIES
        {
            P_NAME = 0,  
            P_AUTOMATION_ID = 1,
            P_CONTROL_TYPE = 2,
            P_TYPE = 3
            
        }
        public enum PRECENDING_SIBLING_PROPERTIES
        {
            PS_NAME = 0,  
            PS_AUTOMATION_ID = 1,
            PS_CONTROL_TYPE = 2,
            PS_TYPE = 3            
        }
        public enum FOLLOWING_SIBLING_PROPERTIES
        {
            NS_NAME = 0,  
            NS_AUTOMATION_ID = 1,
            NS_CONTROL_TYPE = 2,
            NS_TYPE = 3
        }
        /// <summary>
        /// V2 is the only member and has the value 0, so it is also the enum's default value.
        /// </summary>
        public enum NATIVE_FINDER_VERSION
        {
            V2 = 0 
        }
        public const string TaldabexStudio = "Taldabex Studio";
        /// <summary>
        /// These are Win32 values: SW_ for ShowWindow commands and SWP_ for SetWindowPos flags. The
        /// SWP_ values are bits and combine with OR, for example SWP_NOSIZE | SWP_NOZORDER gives
        /// 0x0005.
        /// </summary>
        public static class WndTrigger
        {
            public const int SW_SHOWNORMAL = 1;
            public const int SW_SHOWMINIMIZED = 2;
            public const int SW_SHOW = 5;
            public const int SW_PARENTOPENING = 3;
            public const int SW_RESTORE = 9;
            public const int SW_MINIMIZE = 6;
            public const int SWP_NOSIZE = 0x0001;
            public const int SWP_NOZORDER = 0x0004;
            public const int SWP_SHOWWINDOW = 0x0040;
            public const int SWP_NOREDRAW = 0x0008;
            public const int SWP_NOOWNERZORDER = 0x200;
            public const int SWP_NOMOVE = 2;
        }
        
        public static class EditorActions
        {
            public const string ZALVELIA_NATIVE_START_PICKER = "zalvelia_native_start_picker";
            public const string ZALVELIA_UPDATE_ENT = "zalvelia_update_native_id";
            public const string ZALVELIA_UPDATE_EDITOR = "zalvelia_update_editor";
            /// <summary>
            /// Written with hyphens, unlike the underscored action names, so it must be matched
            /// character for character.
            /// </summary>
            public const string ZALVELIA_END_FLOW = "zalvelia-end-flow";
            public const string ZALVELIA_PICKER_ELEMENT_DETAIL = "picker_element_detail";
            /// <summary>
            /// Some of these action strings end with a colon and others do not, and comparisons
            /// must keep that difference.
            /// </summary>
            public const string ZALVELIA_DESKTOP_FOUND_ELEMENT = "desktop_found_element:";
            public const string ZALVELIA_GET_ELEMENTS_BY_TYPE = "desktop_get_element_by_type:";
            public const string ZALVELIA_GET_ELEMENTS_BY_CONDITION = "desktop_get_element_by_condition:";
            public const string ZALVELIA_STOP_PICKER = "zalvelia_stop_picker";
            public const string ZALVELIA_GET_ELEMENTS_FOR_MULTIFIND = "desktop_get_elements_for_multifind:";
        }
        /// <summary>
        /// A pair of minimum dimensions, 600 wide by 400 high.
        /// </summary>
        public const int MINIMUM_IMAGE_WIDTH = 600;
        public const int MINIMUM_IMAGE_HEIGHT = 400;
    }
}
