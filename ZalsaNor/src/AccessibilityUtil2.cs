/*
 * Instance form of the accessibility enabling in AccesibilityUtil. It reads the shared
 * accessibility type, does nothing for Java, and otherwise applies the FinderFactory enabler
 * chosen by the target process name.
 */
using System;
using CalbeFen.Helper;

namespace ZalsaNor
{
    public class AccessibilityUtil2: IAccessibilityUtil
    {
        public void EnableAccessibility(IntPtr hwnd, int targetProcessId)
        {
            string accessibilityType = GetAccessibilityType();
            if (AccesibilityUtil.IsJava(accessibilityType))
            {
                return;
            }
            IEnableAccessibility _accessibilityEnabler = FinderFactory.GetAccessibilityEnabler(ProcessUtil.GetProcessNameByProcessId(targetProcessId));
            // This path does not check AccesibilityUtil.accessibilityEnableReq.
            _accessibilityEnabler.EnableAccessibility(hwnd);
        }

        public string GetAccessibilityType()
        {
            return CalbeFen.CommonUtil._accessibility_type;
        }
    }
}
