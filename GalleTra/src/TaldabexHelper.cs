/*
 * Static helpers for a Windows desktop app: a message box, the current user and UI culture, and
 * finding and ending processes through WMI. KillProcessByProcessNameandOwner drives the process
 * path. GetProcessByProcessNameAndUserName queries Win32_Process by executable name and keeps the
 * IDs whose owner, rewritten as "DOMAIN-user" with spaces as underscores, equals the given name.
 * getCommandLines then reads each match's command line, and only processes whose command line
 * mentions GalleTra or Taldabex Studio are killed. getUserName builds the same owner format, so
 * its result can be compared directly.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Management;
using System.Windows.Forms;

namespace GalleTra
{
    public class TaldabexHelper
    {
        private static readonly ILog Log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        internal static void ShowMessage(string message)
        {
            string caption = "GalleTra";

            MessageBox.Show(message, caption);
        }
        #region Utils
        internal static String getCommandLines(System.Diagnostics.Process process)
        {
            try
            {
                // A process ID matches at most one live process, so the loop normally appends a
                // single command line, and a null CommandLine adds nothing.
                ManagementObjectSearcher commandLineSearcher = new ManagementObjectSearcher(
                    "SELECT CommandLine FROM Win32_Process WHERE ProcessId = " + process.Id);
                string commandLine = "";

                foreach (ManagementObject commandLineObject in commandLineSearcher.Get())
                {
                    commandLine += (String)commandLineObject["CommandLine"];
                }

                return commandLine;
            }
            catch (Exception e)
            {
                // Any failure yields an empty string, so the caller's Contains checks find no
                // match and that process is left running.
                Console.Write(e.ToString());
                return "";
            }

        }

        internal static void KillProcessByProcessNameandOwner(string processName, string userName, string reqInitiatorFlow = "AppStart")
        {
            try
            {
                List<int> pidList = GetProcessByProcessNameAndUserName(processName, userName, reqInitiatorFlow);
                if (pidList != null && pidList.Count > 0)
                {
                    // Per-process failures are logged only once per call, so many failing PIDs do
                    // not flood the log.
                    bool printLog = false;
                    foreach (int pId in pidList)
                    {
                        try
                        {
                            // Throws if the process ended after the WMI query; the inner catch
                            // absorbs it and the loop continues with the next PID.
                            System.Diagnostics.Process process = System.Diagnostics.Process.GetProcessById(pId);
                            String commandLine = getCommandLines(process);
                            // A matching name and owner is not enough on its own; the command line
                            // must also contain one of these two strings before the process is
                            // killed.
                            if (commandLine.Contains("GalleTra") || commandLine.Contains("Taldabex Studio")) // Process with same name and owner is locally opened
                                KillProcess(process);
                        }
                        catch (Exception e)
                        {
                            if (!printLog)
                            {
                                printLog = true;
                                Log.ErrorFormat("[Observability][StopPlayer] ErrorMessage: Error while trying to kill process by {0} and owner , Exception: {1}", processName, e);

                            }
                        }
                        
                    }

                }
            }
            catch (Exception e)
            {
                // Also receives the rethrown query failure, so this method never throws to its
                // caller.
                Log.ErrorFormat("[Observability][{0}] ErrorMessage: Error while trying to kill process by {1} and owner,CommandLine: , Exception: {2}", reqInitiatorFlow, processName, e);

            }
        }

        internal static void KillProcess(System.Diagnostics.Process process)
        {
            try
            {
                // A process can still exit between this check and Kill; the rethrown exception
                // lands in the caller's per-process catch.
                if(!process.HasExited) 
                    process.Kill();
            }
            catch (Exception)
            {
                throw;
            }
        }

        internal static List<int> GetProcessByProcessNameAndUserName(string processName, string userName, string reqInitiatorFlow = "AppStart")
        {
            List<int> pidList = new List<int>();
            try
            {
                // Backslashes and double quotes are escaped so the name stays inside the quoted
                // WQL literal, for example a"b becomes a\"b; null becomes an empty name.
                string escapedProcessName = (processName ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                string wmiQueryString = "Select * from Win32_Process Where Name = \"" + escapedProcessName + "\"";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(wmiQueryString);
                ManagementObjectCollection processList = searcher.Get();
                // The total before owner filtering, used only for the debug log below.
                var processCount = processList.Count;
                // A null userName throws here; that is logged and rethrown by the outer catch.
                userName = userName.Trim();
                foreach (ManagementObject mo in processList)
                {
                    try
                    {
                        // Handle holds the process ID as a string.
                        var pId = int.Parse(mo.Properties["Handle"].Value.ToString());

                        string[] ownerInfo = new string[2] { string.Empty, string.Empty };
                        // GetOwner fills the user name at index 0 and the domain at index 1; a
                        // nonzero result skips the process.
                        var getOwnerResult = Convert.ToInt32(mo.InvokeMethod("GetOwner", ownerInfo));
                        if (getOwnerResult == 0)
                        {
                            var actualUserName = ownerInfo[1] + "\\" + ownerInfo[0]; // In some systems the user name has a space in it
                            // Example: domain CORP and user "some user" give "CORP\some user",
                            // then "CORP-some_user", the same form getUserName produces.
                            actualUserName = actualUserName.Replace('\\', '-');
                            actualUserName = actualUserName.Replace(' ', '_');
                            actualUserName = actualUserName.Trim();
                            if (actualUserName == userName)
                            {
                                pidList.Add(pId);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        
                    }
                    
                }
                Log.DebugFormat("[Observability][{0}] Total process count for '{1}': {2}, Processes found for user : {3}", reqInitiatorFlow, processName, processCount, pidList.Count);
            }
            catch (Exception ex)
            {
                Log.Error("Error while getting process information.", ex);
                throw;
            }

            return pidList;

        }

        internal static string getUserName()
        {
            return System.Security.Principal.WindowsIdentity.GetCurrent().Name.Replace('\\', '-').Replace(' ', '_').Trim();
        }

        public static string GetSysLocale()
        {
            // Stays empty if reading the culture fails; a culture name looks like "en-US".
            var sysLocale = "";
            try
            {
                System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.CurrentUICulture;
                
                //Getting system display language
                sysLocale = ci.Name;

                Program.Log.InfoFormat("System Language : {0}", sysLocale);
            }
            catch (Exception ex)
            {
                Log.Error("Error in fetching system locale value. ", ex);
            }

            return sysLocale;
        }
        #endregion Utils
    }
}
