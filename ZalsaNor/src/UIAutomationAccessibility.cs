/*
 * Turns on UI Automation access for a target application's windows and remembers, per window
 * handle and per process, whether it worked. EnableAccessibility is the entry point: it skips
 * ignored handles, tries the process's main window first unless a non-main handle of that process
 * has already succeeded, and otherwise falls back to the given handle. Each handle attempt probes
 * the UIA tree for a usable descendant; if that fails, it can nudge the window's size and
 * maximized state and touch it through IAccessible before probing again for buttons. On success
 * the root element goes to AutomationUtil and a structure-change subscription is made before the
 * handle is marked enabled. Both maps are static and concurrent, and ClearAccessibilityPublic and
 * ReEnableAccessibility drop a handle's record so that the next call redoes the work.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Win32;
using ZalsaNor.Finder.Shadowui;

namespace ZalsaNor
{
    /// <summary>
    /// Accessibility over UIAutomation
    /// </summary>
    public class UIAutomationAccessibility : IEnableAccessibility
    {
        /// <summary>
        /// Created lazily by Instance, and only while padlock is held.
        /// </summary>
        private static UIAutomationAccessibility instance = null;
        private static readonly object padlock = new object();
        private static readonly ILog Logger = LogManager.GetLogger("UIAutomationAccessibility");

        /// <summary>
        /// Localized control type names that do not count as proof of a usable tree. List.Contains
        /// compares them exactly, so the match is case-sensitive.
        /// </summary>
        private static readonly List<string> IgnoreControlTypes = new List<string> { "document", "window" };

        /// <summary>
        /// Object ids passed to AccessibleObjectFromWindow. The client object is requested first,
        /// and the window object only if the client request yields null.
        /// </summary>
        private const uint OBJID_CLIENT = 0xFFFFFFFC;

        private const uint OBJID_WINDOW = 0x00000000;

        /// <summary>
        /// Static out-targets for the IAccessible probe, one pair per thread, so probes of two
        /// windows at once do not overwrite each other's. They are overwritten on each attempt, so
        /// their state after a call is only the last probe's result.
        /// </summary>
        [ThreadStatic]
        private static object s_accessible1;
        [ThreadStatic]
        private static object m_spAccessible2;

        /// <summary>
        /// Per-handle record: true after full success, false after EnableAccessibilityForHandle
        /// failed. Any entry, whatever its value, makes EnableAccessibility skip the handle while
        /// AutomationUtil.IsActiveHandle reports it active. Only removal through ClearAccessibility
        /// lets an active handle be tried again.
        /// </summary>
        private static ConcurrentDictionary<IntPtr, bool> windowHandleToAccessibilityMap = new ConcurrentDictionary<System.IntPtr, bool>();

        /// <summary>
        /// Per-process flag that becomes true once the caller's own handle, not the main window,
        /// succeeded. After that, later calls for the process skip the main-window attempt. Entries
        /// are added but never removed here.
        /// </summary>
        private static ConcurrentDictionary<int, bool> processIdVsEnableAccessibilityForNonMainWindowHandleMap = new ConcurrentDictionary<int, bool>();

        private UIAutomationAccessibility()
        {
        }

        /// <summary>
        /// Single instance
        /// </summary>
        public static UIAutomationAccessibility Instance
        {
            get
            {
                // The lock is taken on every read, not only the first, so no caller can see a
                // half-built instance.
                lock (padlock)
                {
                    if (instance == null)
                    {
                        instance = new UIAutomationAccessibility();
                    }
                    return instance;
                }
            }
        }

        private void ClearAccessibility(IntPtr hwnd)
        {
            if (windowHandleToAccessibilityMap.ContainsKey(hwnd))
            {
                // The entry is removed rather than set to false, because EnableAccessibility tests
                // only whether a key exists.
                windowHandleToAccessibilityMap.TryRemove(hwnd, out bool value);
            }
        }

        /// <summary>
        /// Re-enable accessibility by clearing the previous flag to false
        /// </summary>
        /// <param name="hwnd"></param>
        public void ReEnableAccessibility(IntPtr hwnd)
        {
            // Clearing must come first. Otherwise EnableAccessibility would find the existing
            // entry and return early for an active handle.
            ClearAccessibility(hwnd);
            EnableAccessibility(hwnd);
        }

        /// <summary>
        /// This method is exposed from the accessibility object to allow setting of false in its map, so the accessibility of that window can be enabled
        /// </summary>
        /// <param name="hwnd"></param>
        public void ClearAccessibilityPublic(IntPtr hwnd)
        {
            ClearAccessibility(hwnd);
        }

        /// <summary>
        /// Enables accessibility for the specified window handle.
        /// This method performs a series of steps to enable accessibility, including resizing the window if necessary,
        /// and using different methods to verify accessibility.
        /// </summary>
        /// <param name="hwnd">The handle to the window for which accessibility needs to be enabled.</param>
        /// <returns>True if accessibility was successfully enabled for the specified window handle, otherwise false.</returns>
        private bool EnableAccessibilityForHandle(IntPtr hwnd)
        {
            //* Random element verification step

            // Enable accessibility using random elements verification
            bool isAccessibilityEnabled = EnableAccessibilityUsingRandomFirstElements(hwnd);
            // The process id and name are looked up only for this log message.
            Logger.Debug($"Accessibility Enabled for handle {hwnd} for process {CalbeFen.Helper.ProcessUtil.GetProcessNameByProcessId(CalbeFen.Helper.ProcessUtil.GetProcessIdFromHandle(hwnd))}? : {isAccessibilityEnabled}");

            // If accessibility is not enabled, try to enable it using resize window workaround
            // Resize window workaround after the random elements verification step
            // and then perform the findall verification step
            if (!isAccessibilityEnabled)
            {
                // With adjustment disabled, the window is left untouched. The FindAll step below
                // then repeats the same descendant probe that has just failed.
                if (!CommonUtil.DisableAccessibilityAdjustment)
                {
                    Logger.Debug("Trying to enable accessibility using resize window workaround.");
                    RestoreWindowForAccessibility(hwnd);
                }
                isAccessibilityEnabled = EnableAccessibilityUsingFindAll(hwnd);
                if (!isAccessibilityEnabled)
                {
                    // A failed handle is recorded rather than left absent, so EnableAccessibility
                    // will not retry it until it is cleared or reported inactive.
                    windowHandleToAccessibilityMap[hwnd] = false;
                    Logger.DebugFormat("Failed to enable accessibility for this handle {0}.", hwnd);
                }
            }
            return isAccessibilityEnabled;
        }

        /// <summary>
        /// Enable UI automation accessibility
        /// </summary>
        /// <param name="hwnd">The window handle for which accessibility has to be enabled</param>
        public void EnableAccessibility(IntPtr hwnd)
        {
            try
            {
                if (ShouldBeIgnored(hwnd))
                {
                    return;
                }
                int handleProcessId = CalbeFen.Helper.ProcessUtil.GetProcessIdFromHandle(hwnd);
                // Seeding the entry keeps the indexer read in the next block from throwing for a
                // process seen for the first time.
                if (!processIdVsEnableAccessibilityForNonMainWindowHandleMap.ContainsKey(handleProcessId))
                {
                    processIdVsEnableAccessibilityForNonMainWindowHandleMap[handleProcessId] = false;
                }

                IntPtr handleToEnableAccessibility = hwnd;
                if (!windowHandleToAccessibilityMap.ContainsKey(hwnd) || !AutomationUtil.IsActiveHandle(hwnd))    // Check if accessibility is not already enabled or if accessibility is enabled and the window handle is inactive and expired
                {
                    bool accessibilityEnabled = false;
                    // The main-window attempt has its own try, so an exception there only logs and
                    // falls through to trying the caller's handle.
                    try
                    {
                        // Enable accessibility for non main window handle for the respective process if not already enabled
                        if (!processIdVsEnableAccessibilityForNonMainWindowHandleMap[handleProcessId])
                        {
                            // Get the main window handle of the application and enable accessibility
                            handleToEnableAccessibility = CalbeFen.Helper.ProcessUtil.GetMainWindowHandle(hwnd);
                            accessibilityEnabled = EnableAccessibilityForHandle(handleToEnableAccessibility);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e);
                    }
                    // Also reached when the main-window step was skipped because the process flag
                    // was already true. Example: the first call for a process fails on the main
                    // window and succeeds on the given handle, which sets the flag, so later calls
                    // go straight to their own handle.
                    if (!accessibilityEnabled)
                    {
                        // Enable accessibility for the given window handle
                        handleToEnableAccessibility = hwnd;
                        accessibilityEnabled = EnableAccessibilityForHandle(hwnd);
                        if (accessibilityEnabled)
                        {
                            // The flag is set only on this fallback path. A success on the main
                            // window leaves it false, so the main window is tried again on the
                            // next call for that process.
                            processIdVsEnableAccessibilityForNonMainWindowHandleMap[handleProcessId] = true;
                        }
                    }

                    if (accessibilityEnabled)
                    {
                        // Create IUIAutomationElement using the window handle
                        IUIAutomationElement rootElement = AutomationUtil.GetRootElement(handleToEnableAccessibility);
                        // The assert fires only in debug builds. In release, a null root writes no
                        // map entry and logs no error, so the next call tries again.
                        Debug.Assert(rootElement != null);
                        if (rootElement != null)
                        {
                            // The root is registered under the handle that actually succeeded,
                            // which may be the main window rather than hwnd.
                            AutomationUtil.SetAutomationRootElement(rootElement, handleToEnableAccessibility);
                            AutomationUtil.GetWalker().GetFirstChildElement(rootElement);
                            var structureChangeEventCreated = true;
                            // When structure-change events are ignored, creation is skipped and
                            // counted as success.
                            if (!CommonUtil.IgnoreStructureChangeEvent)
                            {
                                structureChangeEventCreated = ShadowUIManager.CreateStructureChangeEventForTheCurrentApplication(handleToEnableAccessibility, hwnd);
                            }
                            // The record is keyed by the caller's hwnd even when the main window
                            // was the one enabled. If the subscription fails, nothing is recorded
                            // and a later call retries.
                            if (structureChangeEventCreated)
                            {
                                // Mark accessibility enabled for this window handle
                                windowHandleToAccessibilityMap[hwnd] = true;
                            }
                            // Returns whether or not the handle was marked, so the error log below
                            // covers only a failed enable.
                            return;
                        }
                    }
                    else
                    {
                        Logger.ErrorFormat("[Impact][AccessibilityObserver] AccessibilityEnabled : false, WindowHandle : {0}, HandleToEnableAccessibility : {1}", hwnd, handleToEnableAccessibility);
                    }
                }
            }
            catch (COMException comEx)
            {
                // COM failures are logged only at debug level and other failures as errors. No
                // exception reaches the caller, who cannot tell success from failure.
                Logger.Debug(comEx);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        private bool ShouldBeIgnored(IntPtr hwnd)
        {
            int processId = CalbeFen.Helper.ProcessUtil.GetProcessIdFromHandle(hwnd);
            // A handle is ignored when its process id is 0, its process is named "Idle",
            // WinApiHelper.IsWindowHandleNW is true for it, or it does not belong to the target
            // process.
            return (processId == 0 || CalbeFen.Helper.ProcessUtil.GetProcessNameByProcessId(processId) == "Idle" || CalbeFen.Helper.WinApiHelper.IsWindowHandleNW(hwnd)) || !CalbeFen.Helper.ProcessUtil.IsHandleOfTargetProcess(hwnd);
        }

        private bool IsValidElement(IUIAutomationElement element)
        {
            // An element counts only if it exists, reports a non-empty localized control type, and
            // that type is not one of IgnoreControlTypes.
            return element != null && !string.IsNullOrEmpty(element.CurrentLocalizedControlType) && !IgnoreControlTypes.Contains(element.CurrentLocalizedControlType);
        }

        private void MoveWindow(IntPtr hwnd, NativeMethods.RECT rc, int len, int bre)
        {
            // The window is widened by one, its size is read again, then narrowed by one. Example:
            // a width of 800 becomes 801 and then returns to 800, which forces a layout pass
            // without a lasting change. Passing false means the window is not asked to repaint.
            NativeMethods.MoveWindow(hwnd, rc.Left, rc.Top, len + 1, bre, false);
            ScalingMethods.GetTargetWindowSize(hwnd, out rc, out len, out bre);
            NativeMethods.MoveWindow(hwnd, rc.Left, rc.Top, len - 1, bre, false);
        }

        private void MaxRestore(IntPtr hwnd, NativeMethods.RECT rc, NativeMethods.WINDOWPLACEMENT placement, int len, int bre)
        {
            // Only maximized windows get this cycle; any other state returns at once.
            if (placement.showCmd != NativeMethods.ShowWindowCommands.ShowMaximized)
                return;
            // SetWindowPlacement requires length to hold the structure size. Clearing flags drops
            // any flags the placement carried.
            placement.length = Marshal.SizeOf(typeof(NativeMethods.WINDOWPLACEMENT));
            placement.flags = 0;
            int left = placement.rcNormalPosition.X;
            int top = placement.rcNormalPosition.Y;
            int width = placement.rcNormalPosition.Width;
            int height = placement.rcNormalPosition.Height;
            placement.rcNormalPosition.X = rc.Left; // pass out x,y
            placement.rcNormalPosition.Y = rc.Top;
            placement.rcNormalPosition.Width = len;
            // The normal rectangle is set to the current window rectangle, but one pixel shorter.
            placement.rcNormalPosition.Height = bre - 1;
            placement.showCmd = NativeMethods.ShowWindowCommands.Normal;
            // adjust coordinate will not work here due to the internal coordinate
            NativeMethods.SetWindowPlacement(hwnd, ref placement);
            // Switching to normal and then back to maximized makes the window relayout twice.
            placement.showCmd = NativeMethods.ShowWindowCommands.ShowMaximized;
            NativeMethods.SetWindowPlacement(hwnd, ref placement);
            // restore the rect value
            placement.rcNormalPosition.X = left;
            placement.rcNormalPosition.Y = top;
            placement.rcNormalPosition.Width = width;
            placement.rcNormalPosition.Height = height;
            // The final call puts the saved normal rectangle back while the window stays
            // maximized. Since placement is a struct copy, the caller's value is not changed.
            placement.showCmd = NativeMethods.ShowWindowCommands.ShowMaximized;
            NativeMethods.SetWindowPlacement(hwnd, ref placement);
        }

        private bool EnableAccessibilityUsingRandomFirstElements(IntPtr hwnd)
        {
            try
            {
                var automation = AutomationUtil.GetAutomation();
                var rootElement = AutomationUtil.GetRootElement(hwnd);
                if (rootElement == null)
                {
                    ClearAccessibility(hwnd);
                    return false;
                }
                // One property condition per listed control type id. Combined with OR below, a
                // descendant of any one of these types satisfies the search.
                List<IUIAutomationCondition> allConditionsFromAll = new List<IUIAutomationCondition> {
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50000),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50022),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50023),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50024),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50025),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50026),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50027),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50028),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50029),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50031),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50034),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50035),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50036),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50038),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50021),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50039),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50020),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50018),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50001),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50002),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50003),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50004),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50005),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50006),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50007),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50008),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50009),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50010),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50011),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50012),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50013),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50014),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50015),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50016),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50017),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50019),
                    automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, 50040)};
                // FindFirst searches only descendants, so the root itself never matches. If
                // nothing matches, the null result makes IsValidElement return false.
                var randomFirstElement = rootElement.FindFirst(TreeScope.TreeScope_Descendants, AutomationUtil.GetAutomation().CreateOrConditionFromArray(allConditionsFromAll.ToArray()));
                return IsValidElement(randomFirstElement);
            }
            catch (Exception e)
            {
                // Any exception while probing counts as "not enabled" rather than propagating.
                Logger.Debug(e);
            }
            return false;
        }

        private bool EnableAccessibilityUsingFindAll(IntPtr hwnd)
        {
            bool accessibilityEnabled = false;
            try
            {
                var automation = AutomationUtil.GetAutomation();
                var rootElement = AutomationUtil.GetRootElement(hwnd);
                if (rootElement == null)
                {
                    ClearAccessibility(hwnd);
                    return false;
                }
                if (!CommonUtil.DisableAccessibilityAdjustment)
                {
                    // Button descendants are searched with FindAll, but only the first one found
                    // is validated. Zero buttons leaves the result false.
                    var enableAccessibilityCondition = automation.CreatePropertyCondition(UIA_PropertyIds.UIA_ControlTypePropertyId, UIAutomationControlTypeIdentifiers.ButtonControlType);
                    var accessibleElementsArrayWithEmptyLabel = rootElement.FindAll(TreeScope.TreeScope_Descendants, enableAccessibilityCondition);
                    if (accessibleElementsArrayWithEmptyLabel.Length > 0)
                    {
                        accessibilityEnabled = IsValidElement(accessibleElementsArrayWithEmptyLabel.GetElement(0));
                    }
                }
                else
                {
                    // With adjustment disabled, this step falls back to the same first-descendant
                    // probe.
                    accessibilityEnabled = EnableAccessibilityUsingRandomFirstElements(hwnd);
                }
            }
            catch (Exception e)
            {
                Logger.Debug(e);
            }
            return accessibilityEnabled;
        }

        private NativeMethods.WINDOWPLACEMENT IsMaxSize(IntPtr hwnd, out bool isMax)
        {
            isMax = false;
            NativeMethods.WINDOWPLACEMENT wPlace = new NativeMethods.WINDOWPLACEMENT();
            try
            {
                // GetWindowPlacement requires length to be set first. If the call fails, showCmd
                // stays at its default and isMax stays false.
                wPlace.length = Marshal.SizeOf(wPlace);
                NativeMethods.GetWindowPlacement(hwnd, ref wPlace);
                if (wPlace.showCmd == NativeMethods.ShowWindowCommands.ShowMaximized)
                {
                    isMax = true;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
            }
            // The placement is returned even after an exception, so callers must rely on isMax and
            // not on its contents alone.
            return wPlace;
        }

        private int EnableAccessibilityUsingIAccessible(IntPtr mainWindowHandler)
        {
            // Interface and service identifiers used by AccessibleObjectFromWindow and
            // QueryService below.
            Guid guid = new Guid("{618736E0-3C3D-11CF-810C-00AA00389B71}");
            Guid guid2 = new Guid("{E89F726E-C4F4-4C19-BB19-B647D7FA8478}");
            int retries = 0;

            while (true)
            {
                try
                {
                    // The result code of the client request is not checked; only whether the out
                    // object came back null decides the path.
                    NativeMethods.AccessibleObjectFromWindow(mainWindowHandler, OBJID_CLIENT, ref guid, ref s_accessible1);
                    if (s_accessible1 == null)
                    {
                        // A nonzero result from the window request gives -1. A zero result breaks
                        // out of the loop and returns 0 without querying a service.
                        if (NativeMethods.AccessibleObjectFromWindow(mainWindowHandler, OBJID_WINDOW, ref guid, ref s_accessible1) != 0)
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        IAccessible obj = s_accessible1 as IAccessible;
                        NativeMethods.IServiceProvider serviceProvider = (NativeMethods.IServiceProvider)s_accessible1;
                        // The client object is treated as a service provider and asked for a
                        // second accessible interface, written to the thread-static
                        // m_spAccessible2.
                        serviceProvider.QueryService(ref guid, ref guid2, out m_spAccessible2);
                        obj = m_spAccessible2 as IAccessible;
                        if (obj == null)
                        {
                            // Trace: on the first null, retries goes from 0 to 1 and the loop
                            // requests the client object again; a second null returns -1. So at
                            // most two service queries are made.
                            if (retries == 1)
                            {
                                return -1;
                            }

                            retries++;
                            continue;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception is logged, then the break below ends the loop and the method
                    // returns 0.
                    Logger.Error("Exception ", e);
                }

                break;
            }

            return 0;
        }

        /// <summary>
        /// Expanding and compressing the window might make the element's invisible into show and this will reinitialize the accessibility enable.
        /// And that will enable accessibility to those applications that do not support the conventional way of accessibility enable.
        /// </summary>
        /// <param name="hwnd">window handler</param>
        public void RestoreWindowForAccessibility(IntPtr hwnd)
        {
            NativeMethods.RECT rc;
            int len;
            int bre;
            // The window is nudged first, and its maximized state is checked only after that
            // nudge.
            ScalingMethods.GetTargetWindowSize(hwnd, out rc, out len, out bre);
            MoveWindow(hwnd, rc, len, bre);
            bool isMax;
            NativeMethods.WINDOWPLACEMENT wPlace = IsMaxSize(hwnd, out isMax);
            if (isMax)
            {
                // A placement whose size field was never filled in skips the maximized cycle.
                if (wPlace.length == 0)
                    return;
                MaxRestore(hwnd, rc, wPlace, len, bre);
            }
            // The IAccessible touch runs whether or not the window was maximized.
            EnableAccessibilityUsingIAccessible(hwnd);
        }
    }
}
