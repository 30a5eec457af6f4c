/*
 * Chooses the IAutomationWrapper for a request from its accessibility type and records the
 * normalized type in the shared CommonUtil._accessibility_type, which other helpers read. A blank
 * type means UI Automation: accessibility is enabled on the window, and a wrapper is built around
 * a fresh automation object and root element. "sapgui" or "java" in any case give the SAP or Java
 * wrappers. Any other value returns null and leaves the type stored as given.
 */
using System;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using ZalsaNor.Interface;

namespace ZalsaNor
{
    public class FinderFactoryV2:IFinderFactory
    {

        private IAccessibilityUtil accessibilityUtil;
        private IUIAutomation automation;
        private IUIAutomationElement automationRootElement;

        public FinderFactoryV2()
        {
            accessibilityUtil = new AccessibilityUtil2();
        }

        /// <summary>
        /// Lets the caller supply the IAccessibilityUtil used to enable accessibility.
        /// </summary>
        public FinderFactoryV2(IAccessibilityUtil accessibilityUtil)
        {
            this.accessibilityUtil = accessibilityUtil;
        }
        public IAutomationWrapper AutomationWrapperInstance(Request request)
        {
            IAutomationWrapper wrapper = null;
            // The window handle arrives as a decimal string and is converted before any branch
            // runs.
            IntPtr hwnd = new System.IntPtr(Convert.ToInt32(request.wnd_handle));
            // Stored first, so an unrecognized type is still recorded verbatim.
            CommonUtil._accessibility_type = request.accessibilityType;
            if (string.IsNullOrWhiteSpace(request.accessibilityType))
            {
                // Set before enabling, because AccessibilityUtil2 reads this shared field;
                // "uiautomation" is not Java, so enabling goes ahead.
                CommonUtil._accessibility_type = "uiautomation";
                // With the parameterless constructor this is an AccessibilityUtil2.
                accessibilityUtil.EnableAccessibility(hwnd, request.processId);
                automation = AutomationUtil.GetAutomation();
                automationRootElement = AutomationUtil.GetAutomationRootElement();
                wrapper = new AutomationWrapper(automation, automationRootElement);
            }
            else if (AccesibilityUtil.IsSAPGUI(request.accessibilityType))
            {
                // Normalizes casing, e.g. "SAPGUI" is stored as "sapgui".
                CommonUtil._accessibility_type = "sapgui";
                wrapper = new SapAutomationWrapper();
            }
            else if (AccesibilityUtil.IsJava(request.accessibilityType))
            {
                CommonUtil._accessibility_type = "java";
                wrapper = new JavaAutomationWrapper();
            }
            return wrapper;
        }
    }
}
