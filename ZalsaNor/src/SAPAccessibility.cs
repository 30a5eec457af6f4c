using System;
using Microsoft.Win32;
using static CalbeFen.Logger;

namespace ZalsaNor
{
    /// <summary>
    /// Turns on SAP GUI scripting for the current user and switches off the attach and connection
    /// prompts.
    /// </summary>
    public class SAPAccessibility : IEnableAccessibility
    {
        /// <summary>
        /// Used to Enable Access bridge , accessibility features using registery so that acccess bridge can work smoothly
        /// </summary>
        private const int ACTIVE = 1;
        private const int INACTIVE = 0;

        public void EnableAccessibility(IntPtr hwnd)
        {
            try
            {
                // The view matches the OS bitness, so a 32-bit process on a 64-bit system still
                // writes to the 64-bit view.
                RegistryKey setKey = RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser
                                             , Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

                // Read-only probe so a machine without an SAP key is logged and left unchanged.
                RegistryKey keyNoWrite = setKey.OpenSubKey(@"SOFTWARE\SAP");
                if(keyNoWrite == null)
                {
                    Log.Error("SAP Key registry entry is missing !! ");
                    return;
                }
                //Open sub key with true to enable write access
                RegistryKey securitySubKey = setKey.OpenSubKey(@"SOFTWARE\SAP\SAPGUI Front\SAP Frontend Server\Security", true);
                if (securitySubKey != null)
                {
                    securitySubKey.SetValue("UserScripting", ACTIVE, RegistryValueKind.DWord);
                    securitySubKey.SetValue("WarnOnAttach", INACTIVE, RegistryValueKind.DWord);
                    securitySubKey.SetValue("WarnOnConnection", INACTIVE, RegistryValueKind.DWord);
                }
                else
                {
                    Log.Error("SAP Security subkey does not exist!! ");
                }
            }
            catch (Exception e)
            {
                // Every failure is logged and swallowed, so callers can't tell whether scripting
                // was enabled.
                Log.Error(e.ToString());
            }

        }

        public void ReEnableAccessibility(IntPtr hwnd)
        {
            EnableAccessibility(hwnd);
        }

        /// <summary>
        /// Scripting is switched on per user, not per window, so there is nothing to clear for one
        /// window.
        /// </summary>
        public void ClearAccessibilityPublic(IntPtr hwnd)
        {
        }

    }
}
