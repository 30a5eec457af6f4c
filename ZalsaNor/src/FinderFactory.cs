/*
 * Hands out finder and accessibility objects, chosen by a version string and by the accessibility
 * type that AccesibilityUtil reports. FinderInstance builds one IFinder per version key and keeps
 * it in a static map, so later calls with the same key return the same object until ResetValues
 * clears the map. AutomationWrapperInstance and the SAP accessibility enabler build a new object
 * on every call, while the UI Automation enabler returns the shared Instance. The cached app name
 * and accessibility type only keep repeated debug log lines from being written.
 */
using System;
using System.Collections.Generic;
using CalbeFen;
using Log = CalbeFen.Logger;

namespace ZalsaNor
{
    public sealed class FinderFactory
    {
        public const string FINDER_V2 = "v2";
        public const string FINDER_V1 = "v1";
        /// <summary>
        /// Holds the last version passed to FinderInstance; it is null until the first call, and
        /// GetActiveFinderVersion reports null as v2.
        /// </summary>
        private static string activeFinderVersion;
        /// <summary>
        /// Keyed by the exact version string, so an unknown key such as "v3" gets its own FinderV1
        /// entry.
        /// </summary>
        private static Dictionary<string, IFinder> finderInstancesMap = new Dictionary<string, IFinder>();
        private static string _cachedAccessibilityType = string.Empty;
        private static string _cachedAppName = string.Empty;
        /// <summary>
        /// The private constructor means the class is used only through its static members.
        /// </summary>
        private FinderFactory() { }

        public static void ResetValues()
        {
            finderInstancesMap.Clear();
            // After a reset, GetActiveFinderVersion returns this empty string rather than v2,
            // because only null is mapped to the default.
            activeFinderVersion = "";
        }

        public static IFinder FinderInstance(string FinderVersion)
        {
            // A null version means v2; any other string, including an empty one, is used as-is as
            // the map key.
            activeFinderVersion = FinderVersion ?? FINDER_V2;
            IFinder finderInstance;
            if (!finderInstancesMap.ContainsKey(activeFinderVersion))
            {
                string accessibilityType = AccesibilityUtil.GetAccessibilityType();
                switch (activeFinderVersion)
                {
                    case FINDER_V2:
                        // The SAP check runs only when the v2 entry is first created, so the
                        // chosen finder stays cached even if the accessibility type changes later,
                        // until ResetValues runs.
                        if (AccesibilityUtil.IsSAPGUI(accessibilityType))
                        {
                            finderInstance = new SAPFinder();
                        }
                        else
                        {
                            finderInstance = new FinderV2();
                        }
                        
                        Log.Log.Debug("Finder Version 2 singleton instance created");
                        break;

                    case FINDER_V1:
                    // Any version string other than v2 lands here, so "" and "v3" each get a
                    // FinderV1.
                    default:
                        finderInstance = new FinderV1();
                        Log.Log.Debug("Finder Version 1 singleton instance created");
                        break;
                }

                if (!finderInstancesMap.ContainsKey(activeFinderVersion))
                {
                    finderInstancesMap.Add(activeFinderVersion, finderInstance);
                }
            }

            // The entry is present at this point, either found in the map or just added, so
            // finderInstance is set.
            finderInstancesMap.TryGetValue(activeFinderVersion, out finderInstance);
            return finderInstance;
        }

        public static string GetActiveFinderVersion()
        {
            if (activeFinderVersion == null)
            {
                return FINDER_V2;
            }

            return activeFinderVersion;
        }

        internal static IEnableAccessibility GetAccessibilityEnabler(string appName)
        {
            // Logs only when the app name differs from the last one seen, so repeated calls for
            // the same app write no log line.
            if ( string.IsNullOrEmpty(_cachedAppName) ||  !appName.Equals(_cachedAppName))
            {
                Log.Log.Debug("Enabling accessibility for " + appName);
                _cachedAppName = appName;
            }
            string accessibilityType = AccesibilityUtil.GetAccessibilityType();
            if (AccesibilityUtil.IsSAPGUI(accessibilityType))
            {
                // A new SAPAccessibility is made on each call, unlike the shared UI Automation
                // instance below.
                return new SAPAccessibility();   
            }
            
            return UIAutomationAccessibility.Instance;

        }

        /// <summary>
        /// Works like the overload above, but takes the accessibility type from the caller instead
        /// of asking AccesibilityUtil.
        /// </summary>
        internal static IEnableAccessibility GetAccessibilityEnabler(string accessibilityType,string appName)
        {
            if (string.IsNullOrEmpty(_cachedAppName) ||  !appName.Equals(_cachedAppName))
            {
                Log.Log.Debug("Enabling accessibility for " + appName);
                _cachedAppName = appName;
            }
            if (AccesibilityUtil.IsSAPGUI(accessibilityType))
            {
                return new SAPAccessibility();   
            }
            

            
            return UIAutomationAccessibility.Instance;

        }

        public static ZalsaNor.Interface.IFinderV3 AutomationWrapperInstance(string accessibilityType)
        {
            ZalsaNor.Interface.IFinderV3 automationWrapper;
            // SAP GUI is checked before Java, so a type that matches both gets the SAP finder; the
            // result is not cached.
            if(AccesibilityUtil.IsSAPGUI(accessibilityType))
            {
                printAccessibilityType("sapgui");
                automationWrapper = new ZalsaNor.Finder.SapFinderV3();
            }

            else if(AccesibilityUtil.IsJava(accessibilityType))
            {
                printAccessibilityType("java");
                automationWrapper = new ZalsaNor.Finder.Java.JavaFinderV2();
            }
            else
            {
                printAccessibilityType("uiautomation");
                automationWrapper = new ZalsaNor.Finder.FinderV4();
            }

            return automationWrapper;
        }

        private static void printAccessibilityType(string accessibilityType)
        {
            // Logs only on a change: "java" followed by "java" logs once, while "java" followed by
            // "sapgui" logs twice.
            if (string.IsNullOrEmpty(_cachedAccessibilityType) || !accessibilityType.Equals(_cachedAccessibilityType))
            {
                Log.Log.DebugFormat("Accessibility Type: {0}",accessibilityType);
                _cachedAccessibilityType = accessibilityType;
            }
        }
    }
}
