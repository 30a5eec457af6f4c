/*
 * UI Automation flavour of IAutomationWrapper, holding an automation object and root element taken
 * either from AutomationUtil or from the caller (FinderFactoryV2 passes its own).
 * GetTargetAppDetails turns a window handle string into a handle, asks ShadowUIManager for the
 * window's culture property and copies the culture name into AppDetails.locale. Any failure is
 * logged, and the method returns whatever it built before the failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using UIAutomationClient;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using ZalsaNor.Finder.Shadowui;
using ZalsaNor.Interface;
using static CalbeFen.TaldabexConstants;

namespace ZalsaNor
{
    public class AutomationWrapper : IAutomationWrapper
    {
        private static AppDetails appDetails;
        public IUIAutomation _automation = null;
        public IUIAutomationElement _automationRootElement = null;

        public AutomationWrapper()
        {
            _automation = AutomationUtil.GetAutomation();
            _automationRootElement = AutomationUtil.GetAutomationRootElement();
        }

        public AutomationWrapper(IUIAutomation _automation, IUIAutomationElement _automationRootElement)
        {
            this._automation = _automation;
            this._automationRootElement = _automationRootElement;
        }

        public AppDetails GetTargetAppDetails(string hwnd)
        {
            AppDetails appDetails = null;
            try
            {
                // The handle arrives as a decimal string, e.g. "1234" gives handle 0x4D2; a
                // non-numeric string throws a FormatException, caught below with appDetails still
                // null.
                IntPtr hWnd = new System.IntPtr(Convert.ToInt32(hwnd));

                appDetails = new AppDetails();

                // Only the culture property is requested; the loop below handles each id by its
                // own branch, so a new id needs a matching branch.
                List<string> lstRequestedProperties =
                    new List<string>() { PROPERTIES.UIA_CulturePropertyId.ToString() };

                Dictionary<string, object> dictPropertyValues = ShadowUIManager.GetPropertyInfo(hWnd ,lstRequestedProperties);

                foreach (string propertyId in lstRequestedProperties)
                {
                    if (propertyId.Equals(PROPERTIES.UIA_CulturePropertyId.ToString()))
                    {
                        object objLocale;
                        if (dictPropertyValues.TryGetValue(propertyId, out objLocale))
                        {
                            // The value is cast to CultureInfo; any other type throws into the
                            // catch, returning an AppDetails without a locale.
                            CultureInfo objCultureInfo = (CultureInfo)objLocale;
                            appDetails.locale = objCultureInfo.Name;
                        }
                        else
                        {
                            Log.Debug("No element found in target app which has UIA_CulturePropertyId set.");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error while getting Locale : {0}", ex);
            }

            // Null when the handle could not be parsed; otherwise an AppDetails whose locale may
            // be unset.
            return appDetails;
        }

    }
}
