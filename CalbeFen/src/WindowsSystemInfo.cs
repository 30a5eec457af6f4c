using System;
using Microsoft.Win32;
using System.Globalization;
using System.Management;
using System.Text;
using CalbeFen;

namespace CalbeFen
{

    /// <summary>
    /// Class to get the CPU & RAM info present on the device
    /// and get the OS and other system level information.
    /// </summary>
    public class WindowsSystemInfo
    {
        /// <summary>
        /// Method to fetch the CPU Details.
        /// </summary>
        /// <returns>System stats containing CPU Info.</returns>
        public static string GetCpuInformation()
        {
            StringBuilder cpuProperties = new StringBuilder(string.Empty);

            try
            {
                // Enumerates every Win32_Processor instance, so a multi-socket machine yields one
                // run of properties per processor in a single string.
                ManagementClass managementClass = new ManagementClass("Win32_Processor");

                // get collection of all Win32_Processor objects and its property

                ManagementObjectCollection managementObjectCollection = managementClass.GetInstances();
                // The property list comes from the class definition, not from each instance, so
                // every processor reports the same set of names.
                PropertyDataCollection managementObjectProperties = managementClass.Properties;

                foreach (ManagementObject managementObject in managementObjectCollection)
                {
                    // go through each managementObject properties
                    // and check information you need
                    foreach (PropertyData myProperty in managementObjectProperties)
                    {
                        // add property & value to your string
                        cpuProperties.Append(string.Format(" {0}  : {1}, ", myProperty.Name, managementObject.Properties[myProperty.Name].Value));
                    }
                }
            }
            catch (Exception e)
            {
                // Any WMI failure is logged and the text gathered so far is returned, which may be
                // partial or empty.
                Logger.Log.ErrorFormat("Error while getting CPU info {0}", e.Message);
            }

            return cpuProperties.ToString();
        }

        /// <summary>
        /// Gets the RAM information.
        /// </summary>
        /// <returns>RAM details.</returns>
        public static string GetRamInfo()
        {
            string memoryProperties = string.Empty;

            try
            {
                ManagementObjectSearcher searcher = new ManagementObjectSearcher();
                searcher.Query = new ObjectQuery("Select * From Win32_ComputerSystem");
                // Win32_ComputerSystem normally has one instance; if there are several, the last
                // one wins.
                foreach (ManagementObject computerSystem in searcher.Get())
                {
                    // Bytes to whole gigabytes with 1024^3 as the divisor, rounded half to even.
                    // For example, 17,045,651,456 bytes is about 15.87 and gives "16 GB".
                    memoryProperties = string.Format("{0} GB", Math.Round((Convert.ToDouble(computerSystem["TotalPhysicalMemory"]) / (1024 * 1024 * 1024))));
                }
            }
            catch (Exception e)
            {
                // On failure the method returns an empty string instead of throwing.
                Logger.Log.ErrorFormat("Error while getting memory info {0}", e.Message);
            }
            return memoryProperties;
        }

        /// <summary>
        /// Gets the current system language.
        /// </summary>
        /// <returns>System language.</returns>
        public static string GetCurrentSystemLanguage()
        {
            return CultureInfo.CurrentUICulture.DisplayName;
        }

        /// <summary>
        /// Gets the current time zone set in the operating system.
        /// </summary>
        /// <returns>Returns current time zone.</returns>
        public static string GetCurrentTimeZone()
        {
            return TimeZoneInfo.Local.DisplayName;
        }

        /// <summary>
        /// Gets the version of the windows operating system.
        /// </summary>
        /// <returns>The Windows operating system version.</returns>
        public static string GetOsVersion()
        {
            string windowsOsVersion = string.Empty;
            try
            {
                // Reads the CurrentVersion key in whatever registry view this process uses. A
                // missing key or value throws inside the try and produces an empty result.
                using RegistryKey currentVerRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                string version = currentVerRegKey.GetValue("displayVersion").ToString();
                string updateBuildRevVal = currentVerRegKey.GetValue("UBR").ToString();
                string osBuild = currentVerRegKey.GetValue("currentBuild").ToString();
                string productNameVal = currentVerRegKey.GetValue("productName").ToString();
                // Produces text such as "ProductName, Version 22H2 (OS Build 19045.1234)", with
                // the build and the UBR joined by a dot.
                windowsOsVersion = productNameVal + ", Version " + version + " (OS Build " + osBuild + "."
                    + updateBuildRevVal + ")";
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Error while getting OS version details {0}", e.Message);
            }
            return windowsOsVersion;
        }

    }

}
