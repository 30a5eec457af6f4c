/*
 * Launches, previews or stops a desktop player built on NW.js, choosing the action from the first
 * command-line argument. Main first opens the registry base key and resolves Microsoft Store mode
 * and platform flags. It then configures log4net before any logging, because the log path depends
 * on those flags. The start paths check certificates and other preconditions, build one long
 * nw.exe argument string from the registry, the ent details JSON and the app configuration, kill
 * running Taldabex processes for the user, and start nw.exe hidden. Static fields carry state
 * between these steps, so entDetails and installPath must be set before GetNWArguments and
 * CheckIfNwjsFilesExist read them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.LoggerUtil;
using HelperMethods = CalbeFen.HelperMethods;
using Win32 = Microsoft.Win32;

namespace GalleTra
{
    /// <summary>
    /// Holds all launcher logic as static members; every field below is process-wide state shared
    /// by the entry point and the helpers.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Stays null until SetLogPath runs, so nothing may log before Main calls it.
        /// </summary>
        public static log4net.ILog Log;
        /// <summary>
        /// Registry base key opened once by InitRegistry and reused by every later registry read.
        /// </summary>
        private static Win32.RegistryKey localKey = null;
        /// <summary>
        /// Set by StartPlayer or StartPlayerInPreviewMode to a GalleTra folder;
        /// CheckIfNwjsFilesExist builds its file paths from it.
        /// </summary>
        private static string installPath;
        /// <summary>
        /// Used as the registry key name for the URL protocol and, lowercased, as the marker
        /// GetFlowPlayArguments looks for in the arguments.
        /// </summary>
        private const string protocolName = "ZalveliaFlow";
        /// <summary>
        /// Taken from the second argument in Main; when false, messages are only logged and
        /// StopPlayer also kills the health checker.
        /// </summary>
        private static bool showPopUp = true;
        /// <summary>
        /// Set only by StartPlayerInDevMode; GetNWArguments then adds --ISDEV=1 as it does for
        /// preview.
        /// </summary>
        private static bool isDevMode = false;
        /// <summary>
        /// Ent details JSON from the fifth argument in preview mode; GetNWArguments reads org, ent
        /// and URL values from it when it is not blank.
        /// </summary>
        private static string entDetails = "";
        /// <summary>
        /// Fallback locale switch, replaced in GetNWArguments whenever a system locale is found;
        /// the surrounding spaces are part of the value.
        /// </summary>
        private static string defaultLocale = " --locale=en ";
        private static bool isInEditorSliMode;
        /// <summary>
        /// Decided once in Main; it switches the log path, nw.exe switches and data folder to their
        /// Store variants.
        /// </summary>
        private static bool isMsStoreApp = false;
        /// <summary>
        /// Both flags come from the arguments; GetNWArguments picks x86 when both are set.
        /// </summary>
        private static bool isPlatform32;
        private static bool isPlatform64;

        /// <summary>
        /// Every failure inside the dispatch, including a FormatException from a second argument
        /// that is not "true" or "false" in any letter case, ends in the outer catch, which reports
        /// it instead of letting it escape.
        /// </summary>
        static void Main(string[] args)
        {
            try
            {
                Program.InitRegistry();

                // Store detection is skipped entirely when SLI is enabled; when it applies, the
                // arguments from MsStoreHelper replace those given on the command line.
                Program.isMsStoreApp = !StartupConfiguration.Instance.IsSliEnabled && MsStoreHelper.CheckIfMsStoreApp(args.Length == 0, Program.localKey);
                if (Program.isMsStoreApp)
                {
                    args = MsStoreHelper.GetStartUpArguments();
                }

                Program.isInEditorSliMode = CommonUtil.DetectEditorSliMode(args);
                Program.isPlatform32 = CommonUtil.DetectPlatform32(args);
                Program.isPlatform64 = CommonUtil.DetectPlatform64(args);
                // The log path depends on isMsStoreApp and isInEditorSliMode, so SetLogPath must
                // run after both are set and before the first Log call.
                SetLogPath();
                Logger.Initialize(Log);
                Log.InfoFormat("Starting GalleTra with args {0}", string.Join(" ", args));
                Log.Info("MsStoreApp GalleTra : " + Program.isMsStoreApp);

                // More than seven arguments ends the process with exit code 1 inside
                // ShowInvalidArgumentError, so the switch is never reached.
                if (args.Length > 7)
                {
                    ShowInvalidArgumentError();
                }

                // Only the action is lowercased, so "StartPlayer" and "startplayer" select the
                // same case; an empty array makes args[0] throw into the outer catch.
                var actionToPerform = args[0].ToLower();
                // With a single argument popups stay on; a second argument that Convert.ToBoolean
                // cannot parse throws before any action runs.
                showPopUp = args.Length >= 2 ? Convert.ToBoolean(args[1]) : true;

                switch (actionToPerform)
                {
                    case "startplayer":
                        StartPlayer(args);
                        break;
                    case "startplayerindevmode":
                        StartPlayerInDevMode(args);
                        break;
                    case "startplayerpreviewmode":
                        StartPlayerInPreviewMode(args);
                        break;
                    case "stopplayer":
                        StopPlayer();
                        break;
                    default:
                        LogErrorAndShowPopUpMessage("Invalid Argument");
                        break;
                }
            }

            catch (Exception ex)
            {
                // Reporting can itself fail, for example when showing the message throws, so the
                // second catch still records that failure in the log.
                try
                {
                    LogErrorAndShowPopUpMessage("Exception in starting player: " + ex.ToString(), ex);
                }
                catch (Exception exception)
                {
                    Log.Error(exception);
                }
            }
        }

        /// <summary>
        /// Environment.Exit ends the process here, so the caller never continues after this call.
        /// </summary>
        private static void ShowInvalidArgumentError()
        {
            TaldabexHelper.ShowMessage("Invalid Arguments");
            Environment.Exit(1);
        }

        /// <summary>
        /// Starts ZenroNex.exe from the player path only when no process of that name is found for
        /// the current user; an empty player path skips the start, and any failure is logged
        /// without stopping the launch.
        /// </summary>
        private static void StartHealthChecker()
        {
            try
            {
                string userName = TaldabexHelper.getUserName();
                var healthCheckerProcesses = TaldabexHelper.GetProcessByProcessNameAndUserName("ZenroNex.exe", userName, "AppStart");
                if (!healthCheckerProcesses.Any())
                {
                    
                    string playerPath = HelperMethods.GetPlayerPath();
                    if (!string.IsNullOrEmpty(playerPath))
                    {
                        Process.Start(Path.Combine(playerPath , "ZenroNex.exe"));
                    }
                }
            }
            catch (Exception e)
            {
                Log.ErrorFormat("[Observability][AppStart][HealthChecker] ErrorMessage: Error while starting health checker, Exception: {0} ",e);

            }
        }

        /// <summary>
        /// Returns true only when an upgrader of the current user whose command line contains
        /// "PLAYER" started less than one hour ago; the user is then told and the loop stops at
        /// that process. Older matching upgraders are killed instead, and upgrader processes
        /// without "PLAYER" in their command line are ignored.
        /// </summary>
        public static bool CheckForUpgrader()
        {
            bool isUpgraderRunning = false;
            try
            {
                string userName = TaldabexHelper.getUserName();
                List<int> processesByOwner = TaldabexHelper.GetProcessByProcessNameAndUserName("TaldabexUpgrader.exe", userName, "AppStart");
                if (processesByOwner != null && processesByOwner.Count > 0)
                {
                    bool wasExceptionLogged = false;
                    foreach (var processId in processesByOwner)
                    {
                        Process process = Process.GetProcessById(processId);
                        string commandLine = TaldabexHelper.getCommandLines(process);

                        if (!string.IsNullOrWhiteSpace(commandLine) && commandLine.Contains("PLAYER"))
                        {
                            // Example: an upgrader started 90 minutes ago is earlier than
                            // DateTime.Now.AddHours(-1) and is killed, while one started 15
                            // minutes ago blocks the start.
                            if (process.StartTime < DateTime.Now.AddHours(-1))
                            {
                                try
                                {
                                    Log.Info("Killing Taldabex upgrader as it is running for more than 1 hour.");
                                    TaldabexHelper.KillProcess(process);
                                }
                                catch (Exception processException)
                                {
                                    // Only the first kill failure is logged, so several stuck
                                    // upgraders produce one error entry.
                                    if (!wasExceptionLogged)
                                    {
                                        wasExceptionLogged = true;
                                        Log.ErrorFormat("[Observability][StopPlayer] ErrorMessage: Error while trying to kill process by {0} and owner , Exception: {1}", process.ProcessName, processException);
                                    }
                                }
                            }
                            else
                            {
                                LogInfoAndShowPopUpMessage("Player Upgrader is Already Running.\n Please try after some time.");
                                isUpgraderRunning = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures such as a process exiting between the lookup and GetProcessById land
                // here; the method then returns the flag as set so far, which is false unless a
                // recent upgrader was already found.
                Log.ErrorFormat("Error in checking upgrader. Trying again. Error: {0} ", ex);
            }
            return isUpgraderRunning;
        }

        /// <summary>
        /// Sets the static dev flag before the normal start so GetNWArguments adds --ISDEV=1; the
        /// flag is never reset.
        /// </summary>
        private static void StartPlayerInDevMode(string[] args)
        {
            isDevMode = true;
            StartPlayer(args);
        }

        /// <summary>
        /// Steps run in a fixed order: state update and health checker, upgrader check, registry
        /// and certificate checks, argument building, protocol registration, killing old processes,
        /// the NW.js file check, and finally the nw.exe start. Any exception, including the
        /// FileNotFoundException from CheckIfNwjsFilesExist, ends in the catch below with a
        /// message.
        /// </summary>
        private static void StartPlayer(string[] args)
        {
            try
            {
                // Main has normally opened the key already; InitRegistry only opens it while it is
                // still null.
                Program.InitRegistry();
                if (localKey == null)
                {
                    LogErrorAndShowPopUpMessage("Error while reading registry");
                    return;
                }
                PlayerStateHelper.UpdateStartState();

                Program.StartHealthChecker();
                bool isTestFlowPlay = false;
                // A lone "startplayer" argument marks a test flow play, which makes GetNWArguments
                // add --IgnoreStopTaldabex=true.
                if (args.Length == 1)
                {
                    isTestFlowPlay = true;
                }
                Log.Info("Init galletra in normal mode");
                bool isUpgraderRunning = CheckForUpgrader();

                // A recent upgrader stops the start here; the user was already told inside
                // CheckForUpgrader.
                if (isUpgraderRunning) return;

                Win32.RegistryKey baseKey = localKey.OpenSubKey("SOFTWARE\\Taldabex");
                if (baseKey == null)
                {
                    LogErrorAndShowPopUpMessage("GalleTra is not installed !!");
                    return;
                }
                if (Program.isMsStoreApp)
                {
                    MsStoreHelper.UpdateMsAppStoreRegistryAndData(Program.localKey);

                }
                // InstallPath must exist under SOFTWARE\Taldabex; if it is missing, ToString
                // throws and the catch reports the failure. Example: "C:\Apps" becomes
                // "C:\Apps\GalleTra".
                installPath = localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("InstallPath").ToString();
                installPath = Path.Combine(installPath, "GalleTra");

                // A failed certificate check abandons the start with only a log entry, not a
                // popup.
                if (!CommonUtil.ValidateBinariesCertificates(installPath))
                {
                    Log.Error("Certification validation failed");
                    return;
                }

                var envType = "";
                if (baseKey.GetValue("EnvType") != null)
                {
                    envType = baseKey.GetValue("EnvType").ToString();
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // Built before the Citrix block because that block appends --ProcessName to the
                // same string.
                string argument = GetNWArguments(isTestFlowPlay);
                if (HelperMethods.IsCitrixApp(envType))
                {
                    Log.Info("starting target application for citrix environment");
                    // The third argument wins over the AppPath registry value, whose environment
                    // variables are expanded; a missing value becomes an empty string.
                    var appPath = args.Length >= 3 ? args[2] : Environment.ExpandEnvironmentVariables(baseKey.GetValue("AppPath")?.ToString() ?? "");
                    if (!string.IsNullOrEmpty(appPath) && File.Exists(appPath))
                    {
                        ProcessStartInfo appProcessStartInfo = new ProcessStartInfo
                        {
                            FileName = appPath,
                        };
                        Log.Info($"Starting application: {appProcessStartInfo.FileName}");
                        var processOfApp = Process.Start(appProcessStartInfo);
                        argument += "--ProcessName=" + processOfApp.ProcessName + " ";
                    }
                    else
                    {
                        // The user is told, but the player still starts, only without a
                        // --ProcessName switch.
                        LogErrorAndShowPopUpMessage("The file does not exist at the provided path. Please check the path");
                    }

                }
                string playerSourcePath = Path.Combine(installPath, "src");
                argument += GetFlowPlayArguments(args) + " ";
                // The quoted source folder is the last argument, after all switches.
                processStartInfo.Arguments = argument + "\"" + playerSourcePath + "\"";
                processStartInfo.FileName = Path.Combine(installPath, CommonUtil.GetNwjsFolderName(), "nw.exe");
                // Rewritten on every normal start; failures there are only logged and do not stop
                // the launch.
                RegisterTaldabexFlowURLProtocol(Path.Combine(installPath, "RalteZo.exe"));

                KillTaldabexProcesses("AppStart");

                Log.Info("Starting nw process");
                // CheckIfNwjsFilesExist either returns true or throws, so a missing file reaches
                // the catch below rather than this return.
                if (!CheckIfNwjsFilesExist())
                {
                    return;
                }
                RemoveChromeDebugCrashpadFile();
                Process.Start(processStartInfo);

                // Waits one second after starting nw.exe before confirming, without checking that
                // the process is still running.
                Thread.Sleep(1000);
                LogInfoAndShowPopUpMessage("GalleTra is Started.");
            }
            catch (Exception ex)
            {
                LogErrorAndShowPopUpMessage(String.Format("Error While Starting the Player {0}", ex.Message), ex);
            }
        }

        /// <summary>
        /// Deletes chrome_debug.log from the crashpad folder before each start; File.Delete does
        /// nothing for an absent file, so only errors such as a missing folder or locked file reach
        /// the warning, and they never stop the launch.
        /// </summary>
        private static void RemoveChromeDebugCrashpadFile()
        {
            const string chromeDebugCrashpadFile = "chrome_debug.log";
            try
            {
                var filePath = Path.Combine(UsersDataFolders.GetUserTaldabexCrashpadPath(), chromeDebugCrashpadFile);
                File.Delete(filePath);
            }
            catch (Exception e)
            {
                Log.WarnFormat("Error while deleting the NWJS crashpad chrome_debug.log file. Error: {0}", e);
            }
        }

        private static string GetFlowPlayArguments(string[] args)
        {
            StringBuilder flowPlayerArguments = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Contains(Program.protocolName.ToLower()))
                {
                    flowPlayerArguments.Append(QuoteArgument("--PlayLive=" + args[i]));
                    break;
                }
            }
            return flowPlayerArguments.ToString();
        }

        /// <summary>
        /// Wraps the value in double quotes using the Windows command-line escaping rules:
        /// backslashes stay literal unless they precede a quote or the closing quote, where they
        /// are doubled. Example: a\"b becomes "a\\\"b" (one backslash doubled plus one to escape
        /// the quote), and C:\dir\ becomes "C:\dir\\" so the trailing backslash cannot escape the
        /// closing quote.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder quoted = new StringBuilder("\"");
            // Counts a run of backslashes that is only written once the next character shows
            // whether it must be doubled.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (c == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1);
                    quoted.Append('"');
                }
                else
                {
                    quoted.Append('\\', backslashes);
                    quoted.Append(c);
                }
                backslashes = 0;
            }
            // Backslashes left at the end are doubled because the closing quote follows them
            // directly.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// User-facing errors go through here so the log always gets the message while the popup
        /// follows showPopUp.
        /// </summary>
        private static void LogErrorAndShowPopUpMessage(string message, Exception exception = null)
        {
            if (exception != null)
            {
                Log.Error(message, exception);
            }
            else
            {
                Log.Error(message);
            }
            if (Program.showPopUp) TaldabexHelper.ShowMessage(message);
        }

        private static void LogInfoAndShowPopUpMessage(string message)
        {
            Log.Info(message);
            if (Program.showPopUp) TaldabexHelper.ShowMessage(message);
        }

        /// <summary>
        /// Returns false for blank input or when org_id or config[0].ent_id does not parse as a
        /// GUID; both are checked so both problems get logged. JObject.Parse throws on text that is
        /// not JSON, so callers then get an exception rather than false.
        /// </summary>
        public static bool ValidateEntDetails(string entConfig)
        {
            bool isValid = true;

            if (!string.IsNullOrWhiteSpace(entConfig))
            {
                dynamic entConfigJson = JObject.Parse(entConfig);
                // Guid.TryParse returns false for null, so a missing org_id or ent_id counts as
                // invalid.
                string orgId = entConfigJson.org_id;
                string entId = entConfigJson.config[0].ent_id;
                Guid entGuid, orgGuid;


                if (!Guid.TryParse(orgId, out orgGuid))
                {
                    Log.Info("OrgId must be a valid GUID.");
                    isValid = false;
                }

                if (!Guid.TryParse(entId, out entGuid))
                {
                    Log.Info("ENTID must be a valid GUID.");
                    isValid = false;
                }
            }
            else
            {
                isValid = false;
            }
            return isValid;
        }

        /// <summary>
        /// Preview takes its install path from the editor installation instead of the registry, and
        /// skips the upgrader check, health checker, protocol registration and NW.js file check
        /// that StartPlayer performs.
        /// </summary>
        private static void StartPlayerInPreviewMode(string[] args)
        {
            try
            {

                Program.InitRegistry();
                if (localKey == null)
                {
                    LogErrorAndShowPopUpMessage("Error while reading registry");
                    return;
                }
                // The fifth argument is stored in the static entDetails before GetNWArguments
                // runs, because that method reads the org, ent and URL values from it; without it
                // those stay empty.
                if (args.Length >= 5)
                {
                    entDetails = args[4];
                    bool isValid = ValidateEntDetails(entDetails);
                    if (!isValid)
                    {
                        LogErrorAndShowPopUpMessage("Ent Details are not valid");
                        return;
                    }
                }

                Log.Info("Init galletra in preview mode");

                string editorSourcepath = HelperMethods.GetEditerInstalledPath();
                installPath = Path.Combine(editorSourcepath, "GalleTra");
                if (!CommonUtil.ValidateBinariesCertificates(installPath))
                {
                    Log.Error("Certification validation failed");
                    return;
                }

                ProcessStartInfo processStartInfo = new ProcessStartInfo();
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                // With both flags true, --IgnoreStopTaldabex and --ISDEV are added and the
                // registry URL and install values are not read.
                string argument = GetNWArguments(true, true);
                argument += "--IsPreview=1 ";
                // Only the exact lowercase string "true" as the fourth argument turns drafts on.
                if (args.Length > 3 && args[3].Equals("true"))
                    argument += "--IncludeDrafts=true ";

                // The diagnostic switch may sit at any position but must match exactly, including
                // case.
                var launchDiagArgIndex = Array.FindIndex(args, arg => string.Equals(arg, "--launchDiagnostic=true", System.StringComparison.Ordinal));
                if (launchDiagArgIndex >= 0)
                {
                    argument += "--launchDiagnostic=true ";
                    Log.Info($"[Observability][DiagnosticPanel] Auto launching Diagnostic Panel, ArgumentPosition: {launchDiagArgIndex}, TotalArguments: {args.Length}, Action: PassingToNWjs");
                }

                string playerSourcePath = Path.Combine(installPath, "src");
                processStartInfo.Arguments = argument + "\"" + playerSourcePath + "\"";
                // Unlike installPath, nw.exe is taken from the editor folder itself, not from its
                // GalleTra subfolder.
                processStartInfo.FileName = Path.Combine(editorSourcepath, CommonUtil.GetNwjsFolderName(), "nw.exe");

                KillTaldabexProcesses("AppStart");

                RemoveChromeDebugCrashpadFile();

                Log.Info("Starting nw process");
                Process.Start(processStartInfo);

                Thread.Sleep(1000);
                LogInfoAndShowPopUpMessage("GalleTra is Started.");
            }
            catch (Exception ex)
            {
                LogErrorAndShowPopUpMessage(String.Format("Error While Starting the Player in Preview Mode {0}", ex.Message), ex);
            }

        }

        /// <summary>
        /// Builds one space-separated switch string for nw.exe from configuration, the registry,
        /// entDetails and the static flags, quoting values that hold paths. In preview the URLs
        /// come only from entDetails, while a normal start reads them from SOFTWARE\Taldabex and
        /// falls back to ServerUrlsHelper defaults.
        /// </summary>
        private static string GetNWArguments(bool ignoreStopTaldabexFlag = false, bool isPreview = false)
        {
            string nwArgs = "--disable-gpu-compositing  --force-cpu-draw  --enable-logging ";

            try
            {
                // The remote debugging port is added only when the NWJSPort app setting is present
                // and not blank.
                string nwPort = Convert.ToString(ConfigurationManager.AppSettings["NWJSPort"]);
                if (!string.IsNullOrWhiteSpace(nwPort))
                {
                    nwArgs += " --remote-debugging-port=" + nwPort + " ";
                }
                if (ignoreStopTaldabexFlag)
                {
                    nwArgs += " --IgnoreStopTaldabex=true ";
                }

                if (Program.isMsStoreApp)
                {
                    nwArgs += MsStoreHelper.GetNwArguments(Program.localKey);

                }

                if (isPreview || isDevMode)
                {
                    nwArgs += " --ISDEV=1 ";
                }

                if (StartupConfiguration.Instance.IsSliEnabled)
                {
                    nwArgs += " --SLI=1 ";
                }


                string orgID = "";
                string entId = "";
                string hostedPath = "";
                string devDomain = "";
                string playerPath = "";
                string installationPath = "";
                string isSelfHostedMode = "0";
                string environmentType = "";
                string auUrl = "";

                // auUrl is read from hosted_path here, so in preview AutoUpdateUrl and HostedPath
                // carry the same value.
                if (!string.IsNullOrWhiteSpace(entDetails))
                {
                    dynamic entConfigJson = JObject.Parse(entDetails);
                    orgID = entConfigJson.org_id;
                    entId = entConfigJson.config[0].ent_id;
                    hostedPath = entConfigJson["config"][0]["hosted_path"];
                    devDomain = entConfigJson["config"][0]["dev_domain"];
                    auUrl = entConfigJson["config"][0]["hosted_path"];
                }
                // Preview keeps the editor path; a normal start replaces it with the registry
                // install path below.
                playerPath = HelperMethods.GetEditerInstalledPath();
                if (localKey.OpenSubKey("SOFTWARE\\Taldabex") != null)
                {
                    installationPath = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("InstallPath"));
                }
                // The reads in this block expect SOFTWARE\Taldabex to exist; OrgID is only read
                // when the JSON gave none, and if that value is absent ToString throws.
                if (!isPreview)
                {
                    if (localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("EnvType") != null)
                        environmentType = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("EnvType"));


                    if (string.IsNullOrWhiteSpace(orgID))
                        orgID = localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("OrgID").ToString();

                    // Convert.ToString turns a missing value into an empty string, which the check
                    // below treats as invalid.
                    hostedPath = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("HostedPath"));
                    devDomain = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("DevelopmentDomain"));
                    playerPath = installationPath;

                    if (localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("SelfHostedMode") != null)
                        isSelfHostedMode = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("SelfHostedMode"));

                    if (localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("AUUrl") != null)
                        auUrl = Convert.ToString(localKey.OpenSubKey("SOFTWARE\\Taldabex").GetValue("AUUrl"));
                }

                // Only in a normal start, any missing or malformed URL triggers one lookup of
                // defaults, and only the bad values are replaced. Example: a valid HostedPath with
                // an empty DevelopmentDomain keeps HostedPath and takes defaultDevDomain.
                // HostedPath may be relative; the other two must be absolute.
                if (!isPreview && (string.IsNullOrWhiteSpace(hostedPath) || !Uri.IsWellFormedUriString(hostedPath, UriKind.RelativeOrAbsolute) || string.IsNullOrWhiteSpace(devDomain) || !Uri.IsWellFormedUriString(devDomain, UriKind.Absolute) || string.IsNullOrWhiteSpace(auUrl) || !Uri.IsWellFormedUriString(auUrl, UriKind.Absolute)))
                {
                    string defaultHost = null;
                    string defaultDevDomain = null;
                    string defaultInAppRulesAutoUpdateUrl = null;
                    ServerUrlsHelper.GetServerUrls(playerPath, out defaultHost, out defaultDevDomain, out defaultInAppRulesAutoUpdateUrl);

                    if (string.IsNullOrWhiteSpace(hostedPath) || !Uri.IsWellFormedUriString(hostedPath, UriKind.RelativeOrAbsolute))
                        hostedPath = defaultHost;
                    if (string.IsNullOrWhiteSpace(devDomain) || !Uri.IsWellFormedUriString(devDomain, UriKind.Absolute))
                        devDomain = defaultDevDomain;
                    if (string.IsNullOrWhiteSpace(auUrl) || !Uri.IsWellFormedUriString(auUrl, UriKind.Absolute))
                        auUrl = defaultInAppRulesAutoUpdateUrl;

                }

                if (isPlatform32 || isPlatform64)
                {
                    nwArgs += isPlatform32 ? "--PlayerArchitecture=x86 " : "--PlayerArchitecture=x64 ";
                }
                nwArgs += "--orgId=" + orgID + " ";
                nwArgs += "--HostedPath=" + hostedPath + " ";
                nwArgs += "--DevDomain=" + devDomain + " ";
                nwArgs += "--AutoUpdateUrl=" + auUrl + " ";

                // entId is sent only in preview mode.
                if (isPreview)
                {
                    nwArgs += "--entId=" + entId + " ";
                }

                nwArgs += "--ISSELFHOSTED=" + isSelfHostedMode + " ";
                nwArgs += "--EnvType=" + environmentType + " ";
                // Trailing backslashes are removed because a backslash right before the closing
                // quote would escape it under the rule QuoteArgument follows; "C:\Apps\" becomes
                // "C:\Apps". --InstallPath carries playerPath and --PlayerPath carries the
                // registry install path.
                char[] charsToTrim = { '\\' };
                playerPath = playerPath.TrimEnd(charsToTrim);
                installationPath = installationPath.TrimEnd(charsToTrim);
                nwArgs += "\"--InstallPath=" + playerPath + "\" ";
                nwArgs += "\"--PlayerPath=" + installationPath + "\" ";

                string actualPlayerLogPath;
                // The data folder is chosen in order: SLI data path, then editor SLI path, then
                // the Store LocalApplicationData folder or playerPath\GalleTra, each ending in
                // TaldabexData.
                if (StartupConfiguration.Instance.IsSliEnabled)
                {
                    nwArgs += "\"--PlayerDataPath=" + Path.Combine(UsersDataFolders.GetUserTaldabexSliPlayerDataPath()) + "\" ";
                    actualPlayerLogPath = Path.Combine(UsersDataFolders.GetUserTaldabexSliPlayerDataPath(), "TaldabexData");
                }
                else
                {
                    actualPlayerLogPath = Program.isMsStoreApp ? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\GalleTra\\TaldabexData" : $"{playerPath}\\GalleTra\\TaldabexData";
                    if (Program.isInEditorSliMode)
                    {
                        nwArgs += "\"--PlayerDataPath=" + UsersDataFolders.GetUserTaldabexStudioPlayerDataPath() + "\" ";
                        nwArgs += "\"--EditorSliMode=true\" ";
                        actualPlayerLogPath = Path.Combine(UsersDataFolders.GetUserTaldabexStudioPlayerDataPath(), "TaldabexData");
                    }
                }
                nwArgs += "\" --user-data-dir=" + actualPlayerLogPath + "\" ";

                // Reads version.json under playerPath\GalleTra, so preview reads the editor's
                // version and a normal start the installed one.
                DesktopVersion currentVersionDetails = HelperMethods.GetPlayerVersionDetails(Path.Combine(playerPath + "\\GalleTra", "./version.json"));
                Log.DebugFormat("Name : {0} , Version : {1}", currentVersionDetails.Name, currentVersionDetails.SoftwareVersion);
                if (StartupConfiguration.Instance.IsSliEnabled)
                {
                    nwArgs += "\"--PlayerInstallDisk=SLI\" ";
                }
                else
                {
                    nwArgs += "\"--PlayerInstallDisk=ULI\" ";
                }
                nwArgs += "\"--PlayerVersion=" + currentVersionDetails.SoftwareVersion + "\" ";

                var sysLocale = TaldabexHelper.GetSysLocale();
                // A found system locale replaces the static default for the rest of the process;
                // the value keeps its spaces inside the quotes, for example "\" --locale=fr \"".
                defaultLocale = !string.IsNullOrEmpty(sysLocale) ? $" --locale={sysLocale} " : defaultLocale;
                nwArgs += "\"" + defaultLocale + "\" ";

                Log.InfoFormat("NW Arguments are {0}", nwArgs);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat("Error in fetching NW Arguments. Error: {0} ", ex);
                // The caller does not start the player with part of its arguments.
                throw;
            }

            return nwArgs;
        }
        /// <summary>
        /// Opens the base key only once; choosing the 64-bit view on a 64-bit OS makes reads reach
        /// the native view whatever the bitness of this process.
        /// </summary>
        private static void InitRegistry()
        {
            if (localKey == null)
            {
                localKey = Win32.RegistryKey.OpenBaseKey(StartupConfiguration.Instance.CurrentRegistryHive, Environment.Is64BitOperatingSystem ? Win32.RegistryView.Registry64 : Win32.RegistryView.Registry32);
            }
        }

        /// <summary>
        /// Kills processes under the stop flow key, waits one second, reports, and records the
        /// stopped state only after the kills succeed; an exception skips the state update.
        /// </summary>
        private static void StopPlayer()
        {
            try
            {
                Log.Info("Stopping GalleTra");
                KillTaldabexProcesses(CalbeFen.LoggerUtil.LogData.ApplicationStopLogData.ParentKey);
                KillHealthChecker();
                Thread.Sleep(1000);
                LogInfoAndShowPopUpMessage("GalleTra is stopped.");
                PlayerStateHelper.UpdateStopState();
            }
            catch (Exception ex)
            {

                LogErrorAndShowPopUpMessage("Error While stopping galletra: " + ex.Message, ex);

            }
        }

        /// <summary>
        /// The health checker is killed only when popups are off, that is when the second argument
        /// was "false"; a stop with popups leaves it running.
        /// </summary>
        private static void KillHealthChecker()
        {
            if (showPopUp == false)
            {
                var userName = TaldabexHelper.getUserName();
                TaldabexHelper.KillProcessByProcessNameandOwner("ZenroNex.exe", userName, CalbeFen.LoggerUtil.LogData.ApplicationStopLogData.ParentKey);
            }
        }

        /// <summary>
        /// Kills every name in Constants.TaldabexProcesses owned by the current user, passing the
        /// flow string through unchanged to the kill helper.
        /// </summary>
        private static void KillTaldabexProcesses(string reqInitiatorFlow = "AppStart")
        {
            string userName = TaldabexHelper.getUserName();

            foreach (var processName in Constants.TaldabexProcesses)
            {
                TaldabexHelper.KillProcessByProcessNameandOwner(processName, userName, reqInitiatorFlow);
            }

        }

        /// <summary>
        /// Checked in order SLI, Store, editor SLI; otherwise a relative path that resolves against
        /// the current working directory.
        /// </summary>
        private static string GetLogPath()
        {
            if (CalbeFen.StartupConfiguration.Instance.IsSliEnabled)
            {
                return Path.Combine(LoggerInitializer.GetSliPlayerLogPathForUser(), "GalleTra.log");
            }
            else if (Program.isMsStoreApp)
            {
                return MsStoreHelper.GetLogPath();
            }
            else if (Program.isInEditorSliMode)
                return Path.Combine(LoggerInitializer.GetStudioPlayerLogPathForUser(), "GalleTra.log");
            return @".\log\GalleTra.log";
        }

        /// <summary>
        /// The LogFilePath property is set before XmlConfigurator.Configure reads the application
        /// configuration; Log is then created for the Program type.
        /// </summary>
        private static void SetLogPath()
        {
            log4net.GlobalContext.Properties["LogFilePath"] = GetLogPath();
            log4net.Config.XmlConfigurator.Configure();
            Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Writes the ZalveliaFlow URL protocol under the current user's Software\Classes, with an
        /// open command that runs the given executable with "startplayer", "false" and the URL as
        /// arguments. Any registry failure is logged and the start continues.
        /// </summary>
        private static void RegisterTaldabexFlowURLProtocol(string applicationPath)
        {
            try
            {
                Log.InfoFormat("Registering Flow URL Protocol {0} with path {1}", protocolName, applicationPath);
                var currentUser = Win32.Registry.CurrentUser;
                var software = currentUser.OpenSubKey("Software", true);
                var classes = software.OpenSubKey("Classes", true);
                var subKeyOfClasses = classes.CreateSubKey(protocolName);
                subKeyOfClasses.SetValue("URL Protocol", protocolName);
                var commandSubKey = subKeyOfClasses.CreateSubKey(@"shell\open\command");
                commandSubKey.SetValue("", "\"" + applicationPath + "\" \"startplayer\" \"false\" \"%1\"");
            }
            catch (Exception e)
            {
                Log.Error(e);
            }
        }

        /// <summary>
        /// Collects every missing NW.js file before failing, so one exception and one log entry
        /// name them all; the method never returns false. It relies on installPath having been set
        /// by the caller.
        /// </summary>
        public static bool CheckIfNwjsFilesExist()
        {
            List<string> missingFiles = new List<string>();
            foreach (var nwJsFile in Constants.NwjsFiles)
            {
                string filePath = Path.Combine(installPath, CommonUtil.GetNwjsFolderName(), nwJsFile);
                if (!File.Exists(filePath))
                {
                    missingFiles.Add(nwJsFile);
                }
            }

            if (missingFiles.Count > 0)
            {
                string missingFilesStr = string.Join(", ", missingFiles);
                Log.ErrorFormat("[Observability][AppStart][MissingFiles] ErrorMessage: The Following NWJS files are missing {0}", missingFilesStr);
                throw new FileNotFoundException("Missing files: " + missingFilesStr);

            }
            return true;
        }

    }
}
