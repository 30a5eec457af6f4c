/*
 * Holds process-wide UI Automation state in static fields and maps window handles to automation
 * root elements. GetAutomation creates the CUIAutomation object on first use by calling
 * InitAutomation, which also sets the control-view walker. GetWalker therefore returns null until
 * one of them has run. SetAutomationRootElement records the current root element and its window
 * handle, which IsActiveHandle and GetActiveWindowHandle then read. GetRootElement memoises its
 * lookups per handle, and RemoveHandleFromCache evicts an entry so the next call resolves it
 * again.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using UIAutomationClient;

namespace CalbeFen
{
    public class AutomationUtil
    {
        /// <summary>
        /// Stays IntPtr.Zero until SetAutomationRootElement runs, so before then IsActiveHandle
        /// matches only a zero handle.
        /// </summary>
        private static IntPtr _automationWindowHandle = IntPtr.Zero;
        private static IUIAutomationElement _automationRootElement;
        private static IUIAutomation _automation;
        private static IUIAutomationTreeWalker _walker;

        private static readonly ILog Logger = LogManager.GetLogger("AutomationUtil");
        private static Dictionary<IntPtr, IUIAutomationElement> windowHandleVsRootElementMap = new Dictionary<IntPtr, IUIAutomationElement>();

        [DllImport("user32.dll")]
        private static extern bool IsWindowVisible(IntPtr hWnd);

        public static void SetAutomationRootElement(IUIAutomationElement automationRootElement, IntPtr automationWindowHandle)
        {
            _automationRootElement = automationRootElement;
            _automationWindowHandle = automationWindowHandle;
        }

        public static void InitAutomation()
        {
            _automation = new CUIAutomation();
            _walker = _automation.ControlViewWalker;
        }

        public static IUIAutomationElement GetAutomationRootElement() => _automationRootElement;

        public static IUIAutomation GetAutomation()
        { 
            if (_automation == null)
            {
                InitAutomation();
            }
            return _automation;
        }  

        public static IUIAutomationTreeWalker GetWalker() => _walker;

        public static bool IsActiveHandle(IntPtr hwnd) => _automationWindowHandle.Equals(hwnd);

        public static IntPtr GetActiveWindowHandle() => _automationWindowHandle;

        public static IUIAutomationElement GetRootElement(IntPtr hwnd)
        {
            if (windowHandleVsRootElementMap.ContainsKey(hwnd))
            {
                return windowHandleVsRootElementMap[hwnd];
            }
            var automation = GetAutomation();
            IUIAutomationElement automationRootElement = null;
            try
            {
                automationRootElement = automation.ElementFromHandle(hwnd);
            }
            catch (Exception e)
            {
                Logger.Debug(e);
                // The fallback runs only for a visible window. It searches every descendant of the
                // desktop root for an element whose native window handle equals hwnd, and leaves
                // null if none is found or the window is hidden.
                if(IsWindowVisible(hwnd))
                {
                    List<IUIAutomationCondition> propertyConditions = new List<IUIAutomationCondition>();

                    propertyConditions.Add(automation.CreatePropertyCondition(UIA_PropertyIds.UIA_NativeWindowHandlePropertyId, hwnd));

                    automationRootElement = automation.GetRootElement().FindFirst(TreeScope.TreeScope_Descendants, GetAutomation().CreateOrConditionFromArray(propertyConditions.ToArray()));
                }
            }
            // Null results are cached too, so a handle that failed keeps returning null until
            // RemoveHandleFromCache drops it.
            windowHandleVsRootElementMap.Add(hwnd, automationRootElement);
            return automationRootElement;
        }

        public static void RemoveHandleFromCache(IntPtr wndHandle)
        {
            windowHandleVsRootElementMap.Remove(wndHandle);
        }
    }
}
