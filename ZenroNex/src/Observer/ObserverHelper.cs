using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using CalbeFen;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using ZenroNex.Helpers;

namespace ZenroNex.Observer
{
    /// <summary>
    /// Sends the most recent error block from the player log to telemetry.
    /// </summary>
    class ObserverHelper
    {
        private static readonly string logFile = "GalleTra.log";

        public static void ProcessGalleTraLogs()
        {
            string taldabexInstallationPath = StartupConfiguration.Instance.IsSliEnabled 
                ? UsersDataFolders.GetUserTaldabexSliPlayerDataPath() 
                : RegistryHelper.GetInstallPath();

            string logFilePath = Path.Combine(taldabexInstallationPath, "log", logFile);

            try
            {
                if (!File.Exists(logFilePath))
                {
                    return;
                }

                string logContent = File.ReadAllText(logFilePath);
                // Splitting on '\n' keeps any trailing '\r', which AppendLine then writes along
                // with its own line break.
                string[] logLines = logContent.Split('\n');

                // Matches "ERROR" anywhere in a line, case-sensitive.
                int lastErrorIndex = Array.FindLastIndex(logLines, log => log.Contains("ERROR"));

                if (lastErrorIndex != -1)
                {
                    var errorLogs = new System.Text.StringBuilder();
                    // Sends everything from the last ERROR line to the end of the file, so lines
                    // logged after the error go too; blank lines are dropped.
                    for (int i = lastErrorIndex; i < logLines.Length; i++)
                    {
                        if (!string.IsNullOrWhiteSpace(logLines[i]))
                        {
                            errorLogs.AppendLine(logLines[i]);
                        }
                    }

                    if (errorLogs.Length > 0)
                    {                        
                       ObserverUtility.SendLog(errorLogs.ToString(), ObserverConst.LogLevel.ERROR);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An unexpected error occurred:", ex);
            }
        }
    }
}
