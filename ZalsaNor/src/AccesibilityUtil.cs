/*
 * Static helpers that switch on accessibility for a target window and classify the accessibility
 * type string. Both EnableAccessibility overloads do nothing for Java. Otherwise they ask
 * FinderFactory for an enabler, chosen by the target process name (and, in the second overload, by
 * the given type), and apply it to the window only while accessibilityEnableReq is true. IsUiaApp
 * treats any type that is neither SAP GUI nor Java as UI Automation.
 */
using System;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using static CalbeFen.TaldabexConstants;

namespace ZalsaNor
{
    public class AccesibilityUtil
    {
        /// <summary>
        /// Process-wide switch read by both EnableAccessibility overloads; when false, the enabler
        /// is still looked up but never applied to the window.
        /// </summary>
        public static bool accessibilityEnableReq = true;

        public static void EnableAccessibility(IntPtr hwnd, bool MinimizeEnd,int targetProcessId, bool firstTime = false)
        {
            // The type comes from the shared CommonUtil._accessibility_type, so this overload
            // relies on that field being set beforehand, as FinderFactoryV2 does.
            string accessibilityType = GetAccessibilityType();
            if (IsJava(accessibilityType))
            {
                return;
            }
            IEnableAccessibility _accessibilityEnabler = FinderFactory.GetAccessibilityEnabler(ProcessUtil.GetProcessNameByProcessId(targetProcessId));
            if (accessibilityEnableReq)
            {
                _accessibilityEnabler.EnableAccessibility(hwnd);
            }
        }
        /// <summary>
        /// Enabling the Accessiblity for app
        /// </summary>
        public static void EnableAccessibility(string accessibilityType, IntPtr hwnd, bool MinimizeEnd, int targetProcessId, bool firstTime = false)
        {
            if (IsJava(accessibilityType))
            {
                return;
            }
            IEnableAccessibility _accessibilityEnabler = FinderFactory.GetAccessibilityEnabler(accessibilityType, ProcessUtil.GetProcessNameByProcessId(targetProcessId));
            if (accessibilityEnableReq)
            {
                _accessibilityEnabler.EnableAccessibility(hwnd);
            }
        }
        public static string GetAccessibilityType()
        {
            return CommonUtil._accessibility_type;
        }

        /// <summary>
        /// Checks whether it's an UI automation based app or not.
        /// </summary>
        public static bool IsUiaApp()
        {
            // A null or blank type counts as neither SAP GUI nor Java, so it reads as UI
            // Automation.
            return !IsSAPGUI(CommonUtil._accessibility_type) && !IsJava(CommonUtil._accessibility_type);
        }

        public static bool IsSAPGUI(string accessibilityType)
        {
            // Case-insensitive ordinal match, e.g. "SAPGUI" gives true; null, empty or whitespace
            // gives false before Equals is reached.
            return !string.IsNullOrWhiteSpace(accessibilityType) && accessibilityType.Equals("sapgui", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsJava(string accessibilityType)
        {
            return !string.IsNullOrWhiteSpace(accessibilityType) && accessibilityType.Equals("java", StringComparison.OrdinalIgnoreCase);
        }
    }


}
