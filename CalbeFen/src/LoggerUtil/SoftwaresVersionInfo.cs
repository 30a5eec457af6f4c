/*
 * Gathers version strings for Java, the .NET runtime, the auto updater and the desktop player into
 * one shared static SoftwaresVersionData, which GetVersions serializes to JSON. ExtractVersions
 * runs the four fetches in order. The Java fetch catches its own errors. An exception from a later
 * fetch is logged by ExtractVersions and skips the fetches after it. Fields never filled keep
 * their empty-string defaults, so calling GetVersions before ExtractVersions gives empty values.
 */
using Newtonsoft.Json;
using CalbeFen.Contract;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CalbeFen.LoggerUtil
{
    public class SoftwaresVersionInfo
    {
        /// <summary>
        /// Shared by every caller. Each fetch writes into it, and GetVersions reads whatever it
        /// holds at that moment.
        /// </summary>
        public static SoftwaresVersionData versionData = new SoftwaresVersionData();
        /// <summary>
        /// Milliseconds the javac process may run before it is killed.
        /// </summary>
        private const int TIMEOUT = 2000;

        public static string GetVersions()
        {
            return JsonConvert.SerializeObject(versionData);
        }

        /// <summary>
        /// The fetches run in sequence. If FetchAutoUpdateVersion throws, FetchDesktopVersions is
        /// not reached, and the values already set stay in versionData.
        /// </summary>
        public static void ExtractVersions() {
            try
            {
                FetchJavaVersion();
                FetchDotNetVersion();
                FetchAutoUpdateVersion();
                FetchDesktopVersions();
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Exception occured while extracting versions {0}", e);
            }
        }

        private static void FetchJavaVersion()
        {
            try
            {
                // javac runs with a hidden window and all three standard streams redirected so its
                // output can be read here. If it cannot start, the exception is logged and
                // javaVersion keeps its earlier value.
                using (Process process = new Process())
                {
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.StartInfo.FileName = "javac";
                    process.StartInfo.Arguments = "-version";
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardInput = true;
                    
                    process.Start();
                    
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    StringBuilder strBuilder = new StringBuilder();

                    // Polls until the process exits, draining standard output on each pass. Once
                    // 2000 ms have passed, the process is killed and the loop ends, and whatever
                    // was read so far is still used.
                    while (!process.HasExited)
                    {
                        if (stopwatch.Elapsed > TimeSpan.FromMilliseconds(TIMEOUT))
                        {
                            Logger.Log.ErrorFormat("Could not fetch java version until {0} milliseconds", TIMEOUT);
                            process.Kill();
                            break;
                        }
                        while (!process.StandardOutput.EndOfStream)
                        {
                            string line = process.StandardOutput.ReadLine();
                            strBuilder.AppendLine(line);
                        }
                        
                    }
                    // What is left once the process has ended is read too. Older compilers write
                    // the version to the error stream, which is read when the output is empty.
                    strBuilder.Append(process.StandardOutput.ReadToEnd());
                    if (strBuilder.Length == 0) strBuilder.Append(process.StandardError.ReadToEnd());
                    stopwatch.Stop();
                    // Line breaks are removed rather than replaced. A one-line answer with a
                    // trailing break becomes that line alone, and two lines are joined with no
                    // separator.
                    string javaVersion = strBuilder.ToString().Trim().Replace("\n","").Replace("\r", "");
                    versionData.javaVersion = javaVersion;
                }
            }
            catch (Exception e)
            {
                Logger.Log.ErrorFormat("Error occured while reading java version {0}", e);
            }
        }

        private static void FetchDotNetVersion() {
            // Environment.Version gives the version of the runtime executing this code.
            versionData.dotNetVersion = Environment.Version.ToString();
        }

        private static void FetchAutoUpdateVersion() {
            // A null or empty player path leaves autoUpdateVersion unchanged, and so does a null
            // result from reading auto_updater_version.json.
            string playerFolderPath = HelperMethods.GetPlayerPath();
            if (!string.IsNullOrEmpty(playerFolderPath)) {
                DesktopVersion autoUpdateData = HelperMethods.GetPlayerVersionDetails(Path.Combine(playerFolderPath, "./auto_updater_version.json"));
                if(autoUpdateData != null) {
                    versionData.autoUpdateVersion = autoUpdateData.SoftwareVersion;
                }
            }
        }
        private static void FetchDesktopVersions() {
            // Reads version.json from the player folder. The player, main and embed versions are
            // set together, and only when the file yields data.
            string playerFolderPath = HelperMethods.GetPlayerPath();
            if (!string.IsNullOrEmpty(playerFolderPath))
            {
                DesktopVersion desktopData = HelperMethods.GetPlayerVersionDetails(Path.Combine(playerFolderPath, "./version.json"));
                if(desktopData != null) {
                    versionData.playerVersion = desktopData.SoftwareVersion;
                    versionData.mainNWJSVersion = desktopData.MainNWJSVersion;
                    versionData.embedVersion = desktopData.EmbedVersion;
                }
            }
        }

    }

    public class SoftwaresVersionData
    {
        /// <summary>
        /// Each property starts as an empty string, so an unfetched version serializes as ""
        /// instead of null.
        /// </summary>
        public string javaVersion { get; set; } = string.Empty;
        public string dotNetVersion { get; set; } = string.Empty;
        public string autoUpdateVersion { get; set; } = string.Empty;
        public string playerVersion { get; set; } = string.Empty;
        public string mainNWJSVersion { get; set; } = string.Empty;
        public string embedVersion { get; set; } = string.Empty;
    }
}
