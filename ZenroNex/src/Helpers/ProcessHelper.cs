using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using CalbeFen;
using CalbeFen.Helper;
using static CalbeFen.Logger;

namespace ZenroNex.Helpers
{
    /// <summary>
    /// Process names are matched lowercased, with or without ".exe", and only within the caller's
    /// session.
    /// </summary>
    public static class ProcessHelper
    {
        public readonly static string CalriFenName = "calrifen";

        public readonly static string CalriFenName32 = "calrifen32";

        private readonly static string NWProcessName = "nw";

        private static readonly string AutoUpdaterProcessName = "taldabexupgrader";

        public static bool IsPlayerRunning()
        {
            var playerProcesses = ProcessHelper.GetProcessByNameForCurrentUser(CalriFenName);
            var player32Processes = ProcessHelper.GetProcessByNameForCurrentUser(CalriFenName32);

            // Either the 64-bit or the 32-bit check process counts as the player.
            bool isPlayerRunning = playerProcesses.Count > 0 || player32Processes.Count > 0;

            List<int> nwProcesses = ProcessHelper.GetProcessByNameForCurrentUser(NWProcessName);

            bool isNWProcessRunning = nwProcesses.Count > 0;

            // The player counts as running only when an nw process is also running; the check does
            // not tell the player's nw apart from the editor's.
            return isPlayerRunning && isNWProcessRunning;
        }

        public static bool IsAutoUpdaterRunning()
        {
            List<int> autoUpdaterProcesses = ProcessHelper.GetProcessByNameForCurrentUser(AutoUpdaterProcessName);

            if (autoUpdaterProcesses.Count > 0)
                return true;
            
            Log.Info("Autoupdater is not running");
            return false;
        }

        public static bool IsEditorRunning()
        {
            var nwProcesses = ProcessHelper.GetProcessByNameForCurrentUser(NWProcessName);

            string editorInstallPathLower = ConfigHelper.GetEditorInstallPath().ToLower();

            bool isEditorRunning = nwProcesses.Any(id => 
            {
                try
                {
                    Process process = Process.GetProcessById(id);
                    if (process.MainModule == null) return false;
                    // Substring path match, so an empty editor path matches every nw process.
                    return process.MainModule.FileName.ToLower().Contains(editorInstallPathLower);
                }
                catch (Exception)
                {
                    // An nw process that has exited since the listing, or whose module cannot be
                    // read (elevated, other bitness), is not the editor.
                    return false;
                }
            });

            if (isEditorRunning)
                return true;

            Log.Info("Editor is not running");
            return false;
        }

        public static void StartPlayer()
        {
            Log.Info("Starting Player...");
            string installFolderPath = RegistryHelper.GetInstallPath();

            // Launched through the shortcut, which needs shell execute; "false" is passed as the
            // argument.
            ProcessStartInfo pStart = new ProcessStartInfo(System.IO.Path.Combine(installFolderPath, "Start Player.lnk"), "false")
            {
                UseShellExecute = true
            };
            Process p = new Process
            {
                StartInfo = pStart
            };
            p.Start();
            Log.Info("Player started!");
        }

        public static void StartAutoUpdater()
        {
            Log.Info("Starting Auto updater...");
            string installFolderPath = RegistryHelper.GetInstallPath();
            string appBuildPath = RegistryHelper.GetManifestPath();
            string entId = ConfigHelper.GetFirstEntIdFromConfig();

            // Each "" in the format string is one quote, so for entId X the result is
            // {"""--entId""":"""X"""}; the tripled quotes reach the updater as literal quotes once
            // the argument is parsed.
            string jsonPathData = string.Format("{{\"\"\"--entId\"\"\":\"\"\"{0}\"\"\"}}", entId);

            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = Path.Combine(installFolderPath, "TaldabexUpgrader.exe"),
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = true,
                Arguments = $"\"{jsonPathData}\" \"{appBuildPath}\" \"{installFolderPath}\" PLAYER"
            };

            Process.Start(processStartInfo);
            Log.Info("Auto updater started");
        }

        public static List<int> GetProcessByNameForCurrentUser(string processName)
        {
            processName = processName.ToLower();
            string processExeName = processName + ".exe";
            List<int> matchingIds = new List<int>();

            // Limits matches to the current logon session, so other users' processes are ignored.
            int currentSessionId = Process.GetCurrentProcess().SessionId;

            // Process objects from GetProcesses are not disposed here.
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    string currentProcessName = process.ProcessName.ToLower();

                    if ((currentProcessName.Equals(processName) || currentProcessName.Equals(processExeName)) &&
                        process.SessionId == currentSessionId)
                    {
                        matchingIds.Add(process.Id);
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process has exited since the listing, so it matches nothing.
                }
            }

            return matchingIds;
        }
    }
}
