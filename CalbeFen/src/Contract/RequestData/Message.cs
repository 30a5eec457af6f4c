namespace CalbeFen.Contract.RequestData
{
    /// <summary>
    /// Numeric request codes; the numbering is not in order, so values must be kept as they are.
    /// </summary>
    public enum Message
    {
        registerglobalhook = 1,
        registerprocesshook= 2,
        unregisterprocesshook= 3,
        healthcheck= 4,
        unregisterallhooks = 5,
        getelementsbytype= 6,
        getelementsbycondition= 7,
        getfirstbytype= 8,
        registeruserevents= 9,
        unregisteruserevents= 10,
        getelementsformultifind= 12,
        getTargetAppDetails = 13,
        zalvelia_player_not_installed = 101,
        zalvelia_native_start_picker = 102,
        zalvelia_native_start_live_edit = 103,
        zalvelia_stop_picker = 104,
        zalvelia_update_native_id = 105,
        zalvelia_update_editor = 106,
        zalvelia_capture_screenshot = 108,
        zalvelia_native_start_picker_cv = 109,
        zalvelia_nw_hidden =110,
        zalvelia_capture_element_agnostic_content_details = 111,
        zalvelia_update_native_ids = 112,
        bring_to_front = 16,
        enableocrsegmentation=17,
        pingactivewindowdetails=18,
        desktoptriggertreewalk=19,
        pingNativeLogger= 20,
        automaticselector = 21,
        captureapplicationscreenshot = 22,
        IframeIsHidden = 23,
        FocusOnProcessWindow = 24,
        getshadowuicache = 25,
        updatesegmentationconfig = 26,
        /// <summary>
        /// sendlog and WFXFLOW_DATA take their codes from EventType, so renumbering those members
        /// changes the codes here too. If one equals another value here, the two names become
        /// aliases and ToString of that code may give either.
        /// </summary>
        sendlog = (int)EventType.LogFromNative,
        WFXFLOW_DATA = (int)EventType.LaunchFlow
    }
}
