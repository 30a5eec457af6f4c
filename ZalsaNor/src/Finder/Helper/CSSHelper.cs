/*
 * Tests one selector condition against a UI Automation element. A property name from the request
 * is mapped to a UIA property id, and the element's current value for that id is read as a string.
 * That string is compared by one of four operators: "startsWith", "endsWith", "~" for contains, or
 * "=". For the focused state with "=", the legacy accessibility pattern's state bits are tried
 * first.
 */
using System.Collections.Generic;
using UIAutomationClient;
using CalbeFen;
using static CalbeFen.CommonUtil;
namespace ZalsaNor.Finder.Helper
{
    class CSSHelper
    {

        /// <summary>
        /// Selector property names that IsMatch accepts; a name outside this map makes IsMatch
        /// return false for every operator.
        /// </summary>
        private static Dictionary<string, int> propertyNameToIdMap = new Dictionary<string, int>()
       {
            { CalbeFen.TaldabexConstants.ELEMENT_AUTOMATIONID, UIA_PropertyIds.UIA_AutomationIdPropertyId },
            { CalbeFen.TaldabexConstants.ELEMENT_NAME, UIA_PropertyIds.UIA_NamePropertyId },
            { CalbeFen.TaldabexConstants.ELEMENT_CLASSNAME, UIA_PropertyIds.UIA_ClassNamePropertyId },
            { CalbeFen.TaldabexConstants.ELEMENT_HELP_TEXT, UIA_PropertyIds.UIA_HelpTextPropertyId },
            { CalbeFen.TaldabexConstants.ELEMENT_IS_ENABLED, UIA_PropertyIds.UIA_IsEnabledPropertyId },
            {CalbeFen.TaldabexConstants.ELEMENT_IS_OFFSCREEN, UIA_PropertyIds.UIA_IsOffscreenPropertyId},
            { CalbeFen.TaldabexConstants.ELEMENT_VALUE_PATTERN, UIA_PropertyIds.UIA_ValueValuePropertyId },
            {CalbeFen.TaldabexConstants.ELEMENT_CONTROL_TYPE, UIA_PropertyIds.UIA_ControlTypePropertyId },
            { CalbeFen.TaldabexConstants.ELEMENT_STATE_FOCUSED, 30096 }
       };

        public static bool IsMatch(string property, string value, string type, IUIAutomationElement element)
        {
            // For focused with "=", the answer comes from the state bitmask alone and the value
            // argument isn't consulted. If the element has no legacy accessible pattern, control
            // falls through to the map lookup below, which reads the numeric id stored for this
            // name.
            if (property.Equals(CalbeFen.TaldabexConstants.ELEMENT_STATE_FOCUSED) && type.Equals("="))
            {
                var pattern = element.GetCurrentPattern((int)PATTERNID.LegacyIAccessibleId);
                var iAccessiblePattern = pattern as IUIAutomationLegacyIAccessiblePattern;
                if (iAccessiblePattern != null)
                {
                    return (iAccessiblePattern.CurrentState & (uint)STATES.FOCUSED) != 0;
                }

            }
            if (propertyNameToIdMap.TryGetValue(property, out var propertyId))
            {
                if (type.Equals("startsWith"))
                {
                    return GetPropertyValue(propertyId, element).ToString().StartsWith(value);
                }
                else if (type.Equals("endsWith"))
                {
                    return GetPropertyValue(propertyId, element).ToString().EndsWith(value);
                }
                else if (type.Equals("~"))
                {
                    return GetPropertyValue(propertyId, element).ToString().Contains(value);
                }
                else if (type.Equals("="))
                {
                    return GetPropertyValue(propertyId, element).ToString().Equals(value);
                }
            }
            // Reached for an unmapped property or for an operator other than the four above.
            return false;
        }


    }
}
