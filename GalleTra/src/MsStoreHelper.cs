/*
 * Handles the Microsoft Store launch path using the SOFTWARE\Taldabex key under a base registry
 * key the caller supplies. It checks the Store flag there, rewrites InstallPath and creates the
 * per-user folders under local app data. The same key supplies the AppId that GetNwArguments turns
 * into command-line switches. On a failed check, CheckIfMsStoreApp ends the whole process with
 * exit code 1 instead of returning. GetLogPath points at a file inside the log folder that
 * UpdateMsAppStoreRegistryAndData creates.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Reflection;
using System.IO;
using System.Windows.Forms;

namespace GalleTra
{
    public class MsStoreHelper
    {
        private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Returns false without reading the registry when msAppStoreArgs is false. When it is
        /// true, the only way back to the caller is a MsStoreApp value of 1; anything else shows a
        /// message and exits. Any exception, such as one from a null localKey, shows "Registry not
        /// found." and exits.
        /// </summary>
        internal static bool CheckIfMsStoreApp(bool msAppStoreArgs, RegistryKey localKey)
        {
            bool isMsStorePlayer = false;
            try
            { 
                if (msAppStoreArgs)
                {
                    object msStoreApp = localKey.OpenSubKey("SOFTWARE\\Taldabex")?.GetValue("MsStoreApp");
                    // ToString lets both a DWORD 1 and a string "1" pass; "01" or a missing value
                    // does not.
                    if (msStoreApp != null && msStoreApp.ToString() == "1")
                        isMsStorePlayer = true;
                    else
                    {
                        TaldabexHelper.ShowMessage("Invalid Arguments");
                        Environment.Exit(1);
                    }
                }
            }
            catch (Exception) 
            {
                TaldabexHelper.ShowMessage("Registry not found.");
                Environment.Exit(1);
            }
            return isMsStorePlayer;
        }

        internal static void UpdateMsAppStoreRegistryAndData(RegistryKey localKey)
        {
            string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string location = Assembly.GetExecutingAssembly().Location;
            // For example, the location C:\A\B\GalleTra.exe gives C:\A\B.
            string installationPathAppstore = location.Substring(0, location.LastIndexOf("\\"));
            // This takes the parent of the exe's folder. For example, C:\A\B\GalleTra.exe gives
            // C:\A.
            string installationPathLegacy = location.Substring(0, location.LastIndexOf("\\", location.LastIndexOf("\\") - 1) + 1).TrimEnd('\\');

            // Opened writable; the key must already exist, since a null result here makes SetValue
            // throw and this method has no handler for it.
            RegistryKey registryKey = localKey.OpenSubKey("SOFTWARE\\Taldabex", true);
            registryKey.SetValue("InstallPath", installationPathLegacy);
            Log?.Info($"Updating InstallPath to {installationPathLegacy}");

            var galleTraFolder = Path.Combine(appDataFolder, Constants.GALLETRA);
            if (!Directory.Exists(galleTraFolder))
            {
                Directory.CreateDirectory(galleTraFolder);
                Log?.Info($"Created new directory {galleTraFolder}");
            }

            // This is the folder GetLogPath points into.
            var galleTraLogFolder = Path.Combine(galleTraFolder, "log");
            if (!Directory.Exists(galleTraLogFolder))
            {
                Directory.CreateDirectory(galleTraLogFolder);
                Log?.Info($"Created new directory {galleTraLogFolder}");
            }

            var galleTraDataFolder = Path.Combine(galleTraFolder, Constants.TALDABEX_DATA_FOLDER);
            if (!Directory.Exists(galleTraDataFolder))
            {
                Directory.CreateDirectory(galleTraDataFolder);
                Log?.Info($"Created new directory {galleTraDataFolder}");
            }

            var appLocalStorageParentFolder = Path.Combine(galleTraFolder, "appLocalStorage");
            if (!Directory.Exists(appLocalStorageParentFolder))
            {
                Directory.CreateDirectory(appLocalStorageParentFolder);
                Log?.Info($"Created new directory {appLocalStorageParentFolder}");
            }
        }

        internal static string[] GetStartUpArguments()
        {
            return new string[] { "startplayer", "false" };
        }

        internal static string GetNwArguments(RegistryKey localKey)
        {
            // Quotes are stripped from the stored AppId; if the key or value is missing the id is
            // null and interpolates as empty.
            var msStoreAppID = localKey.OpenSubKey("SOFTWARE\\Taldabex")?.GetValue("AppId")?.ToString()?.Replace("\"", "");
            // For an AppId of abc this gives ` --MsStoreApp=true   "--MsStoreAppId=abc" `, with
            // the second switch quoted so it stays one argument.
            return @" --MsStoreApp=true " + $@"  ""--MsStoreAppId={msStoreAppID}"" ";
        }

        internal static string GetLogPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"GalleTra\log\GalleTra.Log");
        }
    }
}
