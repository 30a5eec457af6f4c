/*
 * Static helpers that locate install folders, build attribute/value marks, read version data and
 * push log messages out of the process. The player path is the InstallPath registry value under
 * the configured hive. In preview mode it is instead the studio folder, taken from a properties
 * file or from local app data. GetPlayerSoftwareVersion builds on that path to read version.json.
 * SendLogToNw tags a log line with its caller's class and method, wraps it in JSON and sends it
 * both to the network observer and to standard output. ServerUrlsHelper loads ServerUrls.xml and
 * returns three URLs, each blanked unless it is an absolute http or https address.
 */
using System;
using Microsoft.Win32;
using Newtonsoft.Json;

using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

using CalbeFen.Contract;
using CalbeFen.LoggerUtil;
using CalbeFen.Observer;
using static CalbeFen.Win32.NativeMethods;

namespace CalbeFen
{
    /// <summary>
    /// The helper methods class holds static methods which might be reused across common library and rest of the bundles. 
    /// </summary>
    public static class HelperMethods
    {
        /// <summary>
        /// Cached Windows version string, filled by the first SendLogToNw call and reused by every
        /// later one.
        /// </summary>
        private static string platform;

        /// <summary>
        /// Adds the mark based on the attribute type and value.
        /// </summary>
        /// <param name="attr">Attribute type.</param>
        /// <param name="val">Attribute value.</param>
        /// <returns>Mark type object.</returns>
        public static Marks Add(string attr, string val)
        {
            return new Marks() { attribute = attr, value = val };
        }

        /// <summary>
        /// Gets the window class name of the handle.
        /// </summary>
        /// <param name="hWnd">The window handle.</param>
        /// <returns>Class name.</returns>
        public static string GetClassName(IntPtr hWnd)
        {
            // The buffer capacity and the size passed to the native call are both 256, so the call
            // cannot write past the buffer; a longer class name comes back cut to fit.
            StringBuilder className = new StringBuilder(256);
            Win32.NativeMethods.GetClassName(hWnd, className, 256);
            return className.ToString();
        }

        /// <summary>
        /// Gets the installed player picker version path.
        /// </summary>
        /// <returns>Taldabex Player installed path.</returns>
        public static string GetPlayerPath()
        {
            // Non-preview shortcut: the result comes from the registry InstallPath value.
            return GetPlayerPath(false);
        }

        /// <summary>
        /// Gets the installed player picker version path.
        /// </summary>
        /// <returns>Taldabex Player installed path.</returns>
        public static string GetPlayerPath(bool ispreview)
        {
            // The view follows the OS bitness, so on a 64-bit OS the 64-bit registry view is read
            // even when this process is 32-bit.
            RegistryKey localKey = RegistryKey.OpenBaseKey(StartupConfiguration.Instance.CurrentRegistryHive,
                                                            Environment.Is64BitOperatingSystem ?
                                                            RegistryView.Registry64 : RegistryView.Registry32);
            // ispreview picks the studio folder, and that branch rethrows any failure; otherwise
            // InstallPath is read from the registry. Example: InstallPath C:\Apps yields C:\Apps
            // plus the player folder name.
            var playerPath = ispreview ? GetEditerInstalledPath() : GetInstallPathFromRegistry(localKey);
            // Returns empty when no base path is found, so callers can test for empty and never
            // receive a bare "Taldabex Player".
            return String.IsNullOrWhiteSpace(playerPath) ? string.Empty : Path.Combine(playerPath, "Taldabex Player");
        }

        /// <summary>
        /// Reads InstallPath under SOFTWARE\&lt;vendor&gt; of the given base key. It returns empty
        /// when the key is absent or when reading throws, so this path never raises to the caller.
        /// </summary>
        private static string GetInstallPathFromRegistry(RegistryKey localKey)
        {
            try
            {
                using RegistryKey key = localKey.OpenSubKey("SOFTWARE\\Taldabex");
                if (key != null)
                {
                    // Convert.ToString turns a missing value (null) into an empty string, which
                    // the caller then treats as not installed.
                    return Convert.ToString(key.GetValue("InstallPath"));
                }
            }
            catch (Exception ex)
            {
                Logger.Log.ErrorFormat("Error While Reading Taldabex Player Installed Location.", ex);
            }

            return String.Empty;
        }

        /// <summary>
        /// Resolves the studio folder from the properties file when that file exists, otherwise
        /// from local app data. Any exception is logged and rethrown. A path that fails validation
        /// is only logged and is still returned.
        /// </summary>
        public static string GetEditerInstalledPath()
        {
            string path;
            try
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

                string taldabexPathFile = CommonUtil.GetTaldabexPropertiesFilePath();

                //Check whether taldabexpath.properties file is exist or not.
                if (File.Exists(taldabexPathFile))
                {
                    // Taldabex.Properties file exists.
                    path = File.ReadAllText(taldabexPathFile).Trim();
                    // The properties file may point at the studio folder itself or at its parent.
                    // This makes the result end with "Taldabex Studio" either way.
                    if (!path.EndsWith("Taldabex Studio", StringComparison.OrdinalIgnoreCase))
                    {
                        path = Path.Combine(path, "Taldabex Studio");
                    }
                }
                else
                {
                    path = Path.Combine(localAppData, "Taldabex Studio");
                }

                // Validation does not change the result: a blank path, or one with invalid path
                // characters, is logged and returned as is.
                if (!ValidatePathName(path))
                {
                    Logger.Log.Error("Taldabex Studio Installed Location is Invalid.");
                }
            }
            catch (Exception ex)
            {
                Logger.Log.ErrorFormat("Error While Reading Taldabex Studio Installed Location.", ex);
                throw;
            }

            return path;
        }
        /// <summary>
        /// Reads EnvType directly at the root of HKEY_CURRENT_USER, with no subkey. It returns
        /// AppPath with environment variables expanded only when EnvType is citrix, ignoring case;
        /// for any other value or a missing value it returns an empty string.
        /// </summary>
        public static string GetAppPath()
        {
            RegistryKey localKey = Environment.Is64BitOperatingSystem
                ? RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64)
                : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            string path = "";
            string envType = "";
            if (localKey.GetValue("EnvType") != null)
            {
                envType = localKey.GetValue("EnvType").ToString();
            }
            // ExpandEnvironmentVariables replaces %NAME% tokens, e.g. %LOCALAPPDATA%\App becomes
            // the user's local folder followed by \App.
            if (IsCitrixApp(envType))
            {
                path = Environment.ExpandEnvironmentVariables(localKey.GetValue("AppPath").ToString());
            }
            return path;

        }

        /// <summary>
        /// False for null or whitespace, for a path holding any character from
        /// Path.GetInvalidPathChars, and for any exception raised during the check.
        /// </summary>
        private static bool ValidatePathName(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return false;
                char[] invalids = Path.GetInvalidPathChars();
                foreach (char value in invalids)
                {
                    if (path.Contains(value.ToString()))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        public static bool IsCitrixApp(string envType)
        {
            // Case-insensitive match on citrix; null or empty gives false.
            return !string.IsNullOrEmpty(envType) && envType.Equals("citrix", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsAzureApp(string envType)
        {
            // Case-insensitive match on azure; null or empty gives false.
            return !string.IsNullOrEmpty(envType) && envType.Equals("azure", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Send error log to the build process.
        /// </summary>
        /// <param name="Level">Log Level</param>
        /// <param name="Message">Log Message</param>
        public static void SendLogToNw(String Level, String Message)
        {
            // Frame 0 is SendLogToNw itself, so frame 1 is its direct caller; the log names the
            // method that called in, not this helper.
            var method = new StackTrace().GetFrame(1).GetMethod();
            // Joins the current culture's short date with the full TimeOfDay, which includes
            // fractional seconds.
            String timestamp = DateTime.Today.ToShortDateString() + " " + DateTime.Now.TimeOfDay;
            // Layout: timestamp, level, Class.Method, a dash, then the message text.
            var logMessage = String.Format("{0} {1} {2}.{3} - {4}", timestamp, Level, method.ReflectedType.Name, method.Name, Message);

            // The Windows version is looked up only once and then kept in the static field.
            if (platform is null)
            {
                platform = CommonUtil.GetWindowsVersion();
            }

            TaldabexLogMessage JsonMessage = new TaldabexLogMessage()
            {
                notificationType = (int)Contract.RequestData.Message.sendlog,
                message = logMessage,
                level = Level,
                classname = method.ReflectedType.Name,
                methodname = method.Name,
                platform = platform,
                device_language = CultureInfo.CurrentUICulture.Name,
                timestamp = timestamp
            };
            // Formatting.None yields a single line of JSON, and any newlines inside the message
            // are escaped, so each log entry takes exactly one console line.
            var messageToSend = JsonConvert.SerializeObject(JsonMessage, Formatting.None);
            // The same JSON goes both to the network observer and to standard output; the flush
            // writes it out right away instead of leaving it in the buffer.
            NetworkDataObserver.ProcessMessage(messageToSend);
            Console.WriteLine(messageToSend);
            Console.Out.Flush();
        }



        #region Help Methods to read version details
        /// <summary>
        /// Returns SoftwareVersion from version.json in the player folder, or empty when no player
        /// folder is found or the file cannot be read or parsed.
        /// </summary>
        public static string GetPlayerSoftwareVersion()
        {
            string path = GetPlayerPath();

            if (!string.IsNullOrEmpty(path))
            {
                // Path.Combine keeps the ./ segment, e.g. C:\Apps\<player>\./version.json, and the
                // file APIs resolve it to the same file.
                DesktopVersion details = GetPlayerVersionDetails(System.IO.Path.Combine(path, "./version.json"));
                if (details != null)
                {
                    return details.SoftwareVersion;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the version details buy deserializing version file.
        /// </summary>
        /// <param name="path">The path to the player installed path.</param>
        /// <returns>Desktop Version</returns>
        public static DesktopVersion GetPlayerVersionDetails(string path)
        {
            // Stays null when the file cannot be opened or parsed; the error is logged and the
            // method never throws. JSON text of null also gives null.
            DesktopVersion desktopVersion = null;
            try
            {
                using (var reader = new StreamReader(path))
                {
                    string versionInfo = reader.ReadToEnd();
                    desktopVersion = JsonConvert.DeserializeObject<DesktopVersion>(versionInfo);
                }
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Error in reading version details : {0}", e);
            }

            return desktopVersion;
        }
        #endregion
    }

    /// <summary>
    /// Server URls help fileds
    /// </summary>
    public static class ServerUrlsHelper
    {
        /// <summary>
        /// Requires ServerUrls.xml under installPath\Taldabex Player. A missing file or missing tag
        /// throws to the caller.
        /// </summary>
        public static void GetServerUrls(string installPath, out string hostedPath, out string devDomain, out string autoUpdateUrl)
        {
            var document = new System.Xml.XmlDocument();
            // XmlDocument.Load throws for a missing file and also for malformed XML; nothing in
            // this class catches either.
            document.Load(Path.Combine(installPath, "Taldabex Player", "ServerUrls.xml"));

            hostedPath = GetHostedPath(document);
            devDomain = GetDevDomain(document);
            autoUpdateUrl = GetAutoUpdateUrl(document);
        }

        private static string GetHostedPath(System.Xml.XmlDocument document)
        {
            // Only the first hosted_path element is used; any later duplicates in the file are
            // ignored.
            string hostedpath = document.GetElementsByTagName("hosted_path")[0].InnerText;

            if (IsValidPath(hostedpath))
            {
                return hostedpath;
            }

            return string.Empty;
        }

        private static string GetDevDomain(System.Xml.XmlDocument document)
        {
            string devDomainPath = document.GetElementsByTagName("dev_domain")[0].InnerText;

            if (IsValidPath(devDomainPath))
            {
                return devDomainPath;
            }

            return string.Empty;
        }

        private static bool IsValidPath(string path)
        {
            Uri uriResult;
            return Uri.TryCreate(path, UriKind.Absolute, out uriResult)
                && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        private static string GetAutoUpdateUrl(System.Xml.XmlDocument document)
        {
            string autoUpdateUrlPath = document.GetElementsByTagName("autoupdate_url")[0].InnerText;

            if (IsValidPath(autoUpdateUrlPath))
            {
                return autoUpdateUrlPath;
            }

            return string.Empty;
        }
    }
}
