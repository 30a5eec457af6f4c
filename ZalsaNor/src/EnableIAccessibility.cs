/*
 * Reads Windows version values from the local machine registry and turns them into a short text
 * description. GetOSDetails asks HKLM_GetString for each value under the CurrentVersion key,
 * stores the results in an OSdetail and returns that object's ToString text. HKLM_GetString does
 * not throw: a missing key, a missing value or any exception gives an empty string. That empty
 * result is what lets GetOSDetails fall back from DisplayVersion to ReleaseId.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.WindowsAPI.DllImport;
using static CalbeFen.Logger;
using CalbeFen.WindowsAPI.Struct;
using ZalsaNor.Finder;
using ZalsaNor.Model;
using ZalsaNor.Ocr;
using ZalsaNor.Segmentation;
using Microsoft.Win32;

namespace ZalsaNor
{
    static class EnableIAccessibility
    {
        #region Private static fields
        static private object s_accessible1 = new object();
        static private object m_spAccessible2 = new object();

        const uint OBJID_CLIENT = 0xFFFFFFFC;
        const uint OBJID_WINDOW = 0x00000000;
        #endregion

        private static string HKLM_GetString(string value)
        {
            try
            {
                RegistryKey rk = null;
                // The registry view is chosen to match the operating system's bitness, so a 32-bit
                // process on 64-bit Windows reads the 64-bit key rather than the WOW64-redirected
                // one.
                if (Environment.Is64BitOperatingSystem)
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }
                return rk?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")?.GetValue(value)?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetOSDetails()
        {
            OSdetail osDetail = new OSdetail();
            osDetail.productName = HKLM_GetString(@"ProductName");
            osDetail.csdVersion = HKLM_GetString(@"CSDVersion");
            osDetail.currentBuild = HKLM_GetString(@"CurrentBuild");
            osDetail.releaseId = HKLM_GetString(@"DisplayVersion");
            // DisplayVersion is preferred; ReleaseId is read only when DisplayVersion comes back
            // empty or whitespace.
            if (string.IsNullOrWhiteSpace(osDetail.releaseId))
            {
                osDetail.releaseId = HKLM_GetString(@"ReleaseId");
            }

            return osDetail.ToString();
        }
    }
}
