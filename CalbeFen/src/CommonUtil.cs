/*
 * Gathers static helpers and switches shared across the program: public static properties hold
 * run-time settings, and the methods frame and serialize JSON messages, measure display scaling,
 * describe windows, check file signatures and read command-line flags. Stream text goes through
 * CanProcessMessage, which splits it on a delimiter and carries incomplete text between calls, and
 * ExtractValidJsonRequest then cuts the first balanced brace block out of a message. Scale lookups
 * go through GetWindowDpi, which caches each window's DPI in CommonCache. GetCurrentlyActiveScreen
 * removes that window's cache entry when the window lands on a different screen, so the next
 * lookup measures again. A folder passes the certificate check only when every matching binary is
 * signed with a listed thumbprint.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using UIAutomationClient;
using CalbeFen.Contract;
using CalbeFen.Helper;
using CalbeFen.Observer;
using CalbeFen.Win32;

namespace CalbeFen
{
    public class CommonUtil
    {
        /// <summary>
        /// Initialised to 1 and returned unchanged by the parameterless GetScaleFactor.
        /// </summary>
        private static double _scaleFactor = 1;
        /// <summary>
        /// Handle whose title GetWindowTitle logged most recently.
        /// </summary>
        private static IntPtr _cacheHWnd;

        public const string WINFORMSENGAGER = "WinForms";
        /// <summary>
        /// Matches, case-sensitively, file names that contain Taldabex and end in .exe or .dll, or
        /// that are exactly nw.exe or Editor.exe.
        /// </summary>
        public const string BINARIESREGEX = @"((.*Taldabex.*[.](exe|dll)$)|(^(nw|Editor)([.]exe)$))";
        public static Regex _classNameRegex;
        public static int _targetPID;

        /// <summary>
        /// Delimiter that CanProcessMessage splits incoming stream text on; a message counts as
        /// complete only once this marker follows it.
        /// </summary>
        private const string ENDOFMESSAGE = "#zalvelia_eom#";
        public static string _accessibility_type = "";
        private const string TaldabexFolderPathTxtFile = "TaldabexFolderPath.txt";
        public static readonly string FlowLauncherJsonFileName = "flow-launch.json";

        public static string EditorElementSelectorAlgo { get; set; }
        public static bool IsHigherScaleAlgo { get; set; }
        public static bool EnableTaldabexOnDesktopWindow { get; set; }
        public static bool IsPreview { get; set; } = false;
        public static bool IsJavaAccessbilityEnabled { get; set; }
        public static string[] LevelsToLog = { "error", "warn", "info", "debug" };
        public static bool DisableScaleFactor { get; set; }
        public static bool UseTraversalPath { get; set; } = false;
        public static bool DisableAccessibilityAdjustment { get; set; }
        public static string ProcessName { get; set; }
        public static string ClassName { get; set; }
        public static string CVTrainingDataTreeWalk { get; set; }
        public static string EditorEngagerType { get; set; }
        public static bool IsTreeTraversalPicker { get; set; } = false;
        public static string ShadowCachePopulateAlgo { get; set; }
        public static string ShadowUiType { get; set; }
        public static IntPtr PickedElementWindowHandle { get; set; } = IntPtr.Zero;
        public static bool IsNamePropertyReliable { get; set; } = false;
        public static bool IsForgeroundEventFromMouseClick { get; set; } = false;
        public static bool IsCustomForegroundEventNeeded { get; set; } = false;
        public static string[] WindowTitlesToExclude { get; set; } = null;
        public static IntPtr _windowHandle = IntPtr.Zero;
        public static bool IsJavaCustomScalingRequired { get; set; } = false;
        public static bool IsNWHiddenForAppScreenshot { get; set; } = false;
        public static bool DisableMonitoring { get; set; } = true;
        public static bool IgnoreStructureChangeEvent { get; set; } = false;
        public static bool IgnoreFocusEventForSegmentation { get; set; } = false;
        public static bool UseDataItemCheckForExcel { get; set; } = false;
        public static string sap_scripting_type { get; set; } = "SAPGUI";
        public static int PerformanceSampleRateInSeconds { get; set; } = 5;
        public static int TreeDepthLevel { get; set; } = 0;
        public static bool FilterUnImportantElements { get; set; } = false;

        public enum DpiType
        {
            Effective = 0,
            Angular = 1,
            Raw = 2,
        }

        /// <summary>
        /// Sends the compact JSON to NetworkDataObserver, logs it and writes it to standard output,
        /// flushing so that a process reading that stream gets the line at once rather than when
        /// the buffer fills.
        /// </summary>
        public static void SerializeandFlushObject(Object eventDetails)
        {
            string jsonString = JsonConvert.SerializeObject(eventDetails, Formatting.None);
            NetworkDataObserver.ProcessMessage(jsonString);
            Logger.Log.Debug(jsonString);
            Console.WriteLine(jsonString);
            Console.Out.Flush();
        }

        public static string FormatUserName(string userName)
        {
            // Backslashes become hyphens and spaces become underscores before trimming, so
            // "DOMAIN\first last" becomes "DOMAIN-first_last"; Trim can then remove only other
            // whitespace such as tabs or line breaks.
            return userName.Replace('\\', '-').Replace(' ', '_').Trim();
        }

        /// <summary>
        /// Only the first bufferLength bytes of buffer are decoded. partialMessage carries
        /// undelimited text between calls, so one stream must pass the same builder every time.
        /// </summary>
        public static bool CanProcessMessage(int bufferLength, ref StringBuilder partialMessage, byte[] buffer, out string[] messages)
        {
            byte[] bytes = new byte[bufferLength];
            Buffer.BlockCopy(buffer, 0, bytes, 0, bufferLength);
            string[] separator = { ENDOFMESSAGE };
            string currentMessage = Encoding.UTF8.GetString(bytes);
            string fullMessage = partialMessage.ToString() + currentMessage;
            // With no delimiter yet, the whole text is stored back as the partial message and no
            // messages are returned, so the next buffer is appended to it.
            if (!fullMessage.Contains(ENDOFMESSAGE))
            {
                partialMessage.Clear();
                partialMessage.Append(fullMessage);
                messages = Array.Empty<String>();
                return false;
            }
            // Empty pieces are dropped, so leading or consecutive delimiters produce no empty
            // messages: "a#zalvelia_eom##zalvelia_eom#" gives just "a".
            messages = fullMessage.Split(separator, StringSplitOptions.None).Where(m => !string.IsNullOrEmpty(m)).ToArray();

            partialMessage.Clear();
            // If the text does not end with the delimiter, the last piece is incomplete. For
            // "a#zalvelia_eom#b" the message is "a" and "b" is carried over.
            if (!fullMessage.EndsWith(ENDOFMESSAGE))
            {
                // The text contains the delimiter but does not end with it, so the last piece is
                // non-empty and messages has at least one entry here.
                partialMessage.Append(messages[messages.Length - 1]);
                messages = messages.Take(messages.Length - 1).ToArray();
            }
            return true;
        }

        public static double GetScaleFactor()
        {
            return _scaleFactor;
        }

        public static String ExtractValidJsonRequest(string message)
        {
            // Finds the first '{' and tracks open braces on a stack of positions; when the stack
            // empties, end is the matching '}'. For "ab{x{y}z}cd", start is 2 and end is 8, so
            // "{x{y}z}" is returned and the text after it is ignored.
            Stack<int> stack = new Stack<int>();

            int start = message.IndexOf('{');
            stack.Push(start);
            int end = start;

            for (int i = start + 1; i < message.Length; i++)
            {
                if (message[i] == '{')
                    stack.Push(i);
                else
                if (message[i] == '}')
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        end = i;
                        break;
                    }
                }
            }

            // A non-empty stack means the opening brace was never closed, as in "{a{b}", so null
            // is returned instead of a partial block.
            if(stack.Count != 0)
            {
                Logger.Log.ErrorFormat("Failed to extract json from message:{0}", message);
                return null;
            }

            return message.Substring(start, end - start + 1);
        }

        /// <summary>
        /// Returns the window's effective DPI over the 96 DPI baseline, rounded to two places: 144
        /// gives 1.5 and 120 gives 1.25. DisableScaleFactor short-circuits to 1, and any failure
        /// also leaves 1.
        /// </summary>
        public static double GetMonitorScaleFactor(IntPtr hWnd)
        {
            if (DisableScaleFactor)
                return 1;
            double sf = 1.00;
            try
            {
                uint effectiveDPI = GetWindowDpi(hWnd);
                sf = Math.Round((double)effectiveDPI / 96, 2);
            }
            catch (Exception e)
            {
                Logger.Log.Error("Failed to find the scalefactor", e);
            }
            return sf;
        }

        public static uint lastCapturedDPI = 0;
        public static IntPtr lastActiveMonitorHandle;
        private static Screen LastActiveScreen;

        /// <summary>
        /// Compares the X of the window centre in logical coordinates with the same point converted
        /// to physical coordinates: a logical X of 1000 that maps to 1500 gives about 0.67. The Y
        /// coordinate is converted but does not enter the result.
        /// </summary>
        public static double GetScaleFactor(IntPtr _MainHandle)
        {
            NativeMethods.RECT rect;
            NativeMethods.GetWindowRect(_MainHandle, out rect);
            Point _mCurrPos = new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
            double logicalX = _mCurrPos.X;
            NativeMethods.LogicalToPhysicalPointForPerMonitorDPI(_MainHandle, out _mCurrPos);
            double physicalX = _mCurrPos.X;
            return logicalX / physicalX;
        }

        /// <summary>
        /// Answers from CommonCache.Instance.MonitorScaleFactor when the handle is present.
        /// Otherwise it takes the monitor under the window's centre, reads that monitor's effective
        /// horizontal DPI and stores it under the handle, so the window keeps its first reading
        /// until GetCurrentlyActiveScreen removes the entry.
        /// </summary>
        public static uint GetWindowDpi(IntPtr windowHandle)
        {
            uint effectiveDpiX = 1;
            if (!CommonCache.Instance.MonitorScaleFactor.TryGetValue(windowHandle, out effectiveDpiX))
            {
                NativeMethods.RECT rect;
                NativeMethods.GetWindowRect(windowHandle, out rect);
                Point _mCurrPos = new Point((rect.Left + rect.Right) / 2, (rect.Top + rect.Bottom) / 2);
                // The monitor is chosen from the centre of the window rectangle, so a window
                // spanning two screens counts as being on the one that holds its midpoint.
                IntPtr monitorHandle = ScalingMethods.MonitorFromPoint(_mCurrPos, 2);
                if (lastActiveMonitorHandle != monitorHandle) {
                    lastActiveMonitorHandle = monitorHandle;
                }
               
                uint effectiveDpiY;
                ScalingMethods.GetDpiForMonitor(monitorHandle, ScalingMethods.DpiType.MDT_EFFECTIVE_DPI, out effectiveDpiX, out effectiveDpiY);
                // lastCapturedDPI is shared across all windows, so the debug line fires whenever
                // the DPI read differs from the previous reading for any window.
                if (lastCapturedDPI != effectiveDpiX)
                {
                    Logger.Log.DebugFormat("EFFECTIVE_DPI changed from {0} to {1}", lastCapturedDPI, effectiveDpiX);
                    lastCapturedDPI = effectiveDpiX;
                }
                CommonCache.Instance.MonitorScaleFactor[windowHandle] = effectiveDpiX;
            }

            return effectiveDpiX;
        }

        /// <summary>
        /// An ERROR status with no message gets a generic support message; any other status keeps
        /// the given message, even when it is empty. The result is serialized to compact JSON with
        /// an empty marks hierarchy.
        /// </summary>
        public static string DummyResponse(int status, int stepId, string flowId, string result, string message = "")
        {
            message = status == ResponseStatus.ERROR && string.IsNullOrEmpty(message) ? "Taldabex Player encountered an internal error. Please contact support for assistance" : message;
            var response = new CalbeFen.Contract.ResponseV1()
            {
                desktop_picker_result = result,
                marksHierarchy = new System.Collections.Generic.List<MarksV1>(),
                status = status,
                step = stepId,
                flow_id = flowId,
                message = message
            };

            string str = JsonConvert.SerializeObject(response, Formatting.None);
            Logger.Log.DebugFormat("serialized:{0}", str);
            return str;
        }

        /// <summary>
        /// Builds the same response shape as DummyResponse, but returns the object itself, without
        /// a picker result, and keeps the message exactly as passed.
        /// </summary>
        public static CalbeFen.Contract.ResponseV1 DummyResponseObj(int status, int stepId, string flowId, string message = "")
        {
            return new CalbeFen.Contract.ResponseV1()
            {
                marksHierarchy = new System.Collections.Generic.List<MarksV1>(),
                status = status,
                step = stepId,
                flow_id = flowId,
                message = message
            };
        }

        public static Contract.Request DeserializeRequest(IntPtr hWnd, string utfString, string subString, UIAutomationClient.IUIAutomation automation, UIAutomationClient.IUIAutomationElement automationRootElement)
        {
            try
            {
                Logger.Log.Info(subString);
            }
            catch (Exception e)
            {
                Logger.Log.Error(e.ToString());
            }
            // The JSON body is whatever follows the first subString.Length characters of
            // utfString, so the prefix must be exactly as long as subString. A logging failure is
            // caught and does not stop deserialization.
            return JsonConvert.DeserializeObject<Request>(utfString.Substring(subString.Length));
        }

        /// <summary>
        /// Window bounds come from DWM attribute 9 rather than GetWindowRect, and len and bre are
        /// the width and height: Left 100, Right 900, Top 50 and Bottom 650 give 800 by 600. The
        /// return value is the placement's showCmd.
        /// </summary>
        public static int GetTargetWindowSize(IntPtr hwnd, out NativeMethods.RECT rc, out int len, out int bre)
        {
            NativeMethods.WINDOWPLACEMENT wp = new NativeMethods.WINDOWPLACEMENT();
            // The placement structure's length field must hold its own size before
            // GetWindowPlacement is called.
            wp.length = Marshal.SizeOf(wp);
            NativeMethods.GetWindowPlacement(hwnd, ref wp);

            NativeMethods.RECT frameBounds;
            NativeMethods.DwmGetWindowAttribute(hwnd, 9, out frameBounds, Marshal.SizeOf(typeof(NativeMethods.RECT)));
            rc.Left = frameBounds.Left;
            rc.Top = frameBounds.Top;
            rc.Right = frameBounds.Right;
            rc.Bottom = frameBounds.Bottom;

            len = rc.Right - rc.Left;
            bre = rc.Bottom - rc.Top;
            return (int)wp.showCmd;
        }

        public static WindowDetails GetWindowDetails(IntPtr hWnd)
        {
            WindowDetails windowDetails = new WindowDetails();
            windowDetails.title = GetWindowTitle(hWnd);
            windowDetails.wnd_handle = (int)hWnd;
            return windowDetails;
        }

        public static void ScaleWindowRect(ref NativeMethods.RECT rect, double windowScaleFactor)
        {
            // Only factors above 1 shrink the rectangle, and each edge is divided and truncated:
            // at 1.5, Left 300 becomes 200 and Right 1001 becomes 667.
            if (!DisableScaleFactor && windowScaleFactor > 1)
            {
                rect.Bottom = (int)(rect.Bottom / windowScaleFactor);
                rect.Left = (int)(rect.Left / windowScaleFactor);
                rect.Right = (int)(rect.Right / windowScaleFactor);
                rect.Top = (int)(rect.Top / windowScaleFactor);
            }
        }

        public static string GetWindowTitle(IntPtr hWnd)
        {
            // GetWindowText copies at most 255 characters plus the terminator into this 256-slot
            // buffer, so longer titles come back cut short.
            StringBuilder title = new StringBuilder(256);
            NativeMethods.GetWindowText(hWnd, title, 256);
            // Logging only when the handle differs from the last logged one stops repeated calls
            // for the same window from filling the log.
            if (hWnd != _cacheHWnd)
            {
                Logger.Log.DebugFormat("Window Handle {0}, with title {1}", hWnd, title);
                _cacheHWnd = hWnd;
            }
            return title.ToString();
        }

        public static string GetWindowsVersion()
        {
            Microsoft.Win32.RegistryKey registryKey = null;

            // The registry view follows the operating system's bitness, so a 32-bit process on a
            // 64-bit system still reads the 64-bit keys.
            if (Environment.Is64BitOperatingSystem)
            {
                registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            }
            else
            {
                registryKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32);
            }

            string ProductName = registryKey?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")?.GetValue("ProductName")?.ToString();
            string DisplayVersion = registryKey?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")?.GetValue("DisplayVersion")?.ToString();

            // When DisplayVersion is missing or blank, ReleaseId is read instead; if both are
            // absent the result is ProductName followed by a trailing space.
            if (string.IsNullOrWhiteSpace(DisplayVersion))
            {
                DisplayVersion = registryKey?.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")?.GetValue("ReleaseId")?.ToString();
            }

            return ProductName + " " + DisplayVersion;
        }

        public static bool ValidateBinariesCertificates(string directoryPath)
        {
            var regex = new Regex(BINARIESREGEX);
            try
            {
                // The regex is tested against the file name only, meaning the text after the last
                // backslash or separator of this OS.
                var TargetFileFolders = Directory.EnumerateFiles(directoryPath, "*.*", SearchOption.AllDirectories).Where(path => regex.IsMatch(path.Substring(path.LastIndexOfAny(new[] { '\\', Path.DirectorySeparatorChar }) + 1)));
                // The first file that fails the signature check ends the loop with false, and a
                // folder with no matching files returns true.
                foreach (var TargetFilePath in TargetFileFolders)
                {
                    if (!IsCertificateValidForFile(TargetFilePath))
                    {
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any error while enumerating, such as a missing or inaccessible folder, counts as
                // a failed check.
                Logger.Log.ErrorFormat("[Observability][AppStart] ErrorMessage: Exception occured while validating certificates, Exception: {0}", ex);
                return false;
            }
        }

        public static bool IsCertificateValidForFile(string path)
        {
            bool isValid = false;
            // A file passes only when its signing certificate's thumbprint exactly equals one of
            // these uppercase hex strings, and the comparison is case-sensitive.
            List<string> validThumbprints = new List<string>()
            {
                "DDB76520F544E098C9895FF68B5A5DE5337E56EA",
                "000C0BC7C5796160B583CC898486DE1952ABE939",
                "4D5A996A3735852A3E209A847382DB94963F54B8",
                "605D10AAFB0CE61B76C4885E3D90FAD9A2ACBEB0",
                "1E71FB9D980DA1A84C63DBF7D9C42A1BE909B198",
            };
            Logger.Log?.Debug("Filepath is " + path);
            try
            {
                // CreateFromSignedFile throws for an unsigned file, so such files end up in the
                // catch block and the method returns false.
                X509Certificate signer = X509Certificate.CreateFromSignedFile(path);
                X509Certificate2 certificate = new X509Certificate2(signer);
                if (certificate == null)
                {
                    Logger.Log?.Error("Exe is not signed");
                }
                else if (validThumbprints.Contains(certificate.Thumbprint))
                {
                    Logger.Log?.Info("Valid certificate thumbprint");
                    isValid = true;
                }
                else
                {
                    Logger.Log?.Error(certificate.Subject + " - " + certificate.Thumbprint + " is not valid signer name and thumbprint");
                }
            }
            catch(Exception ex)
            {
                Logger.Log?.Error("[Observability][AppStart] ErrorMessage: Error while reading certificate, Exception: " + ex.ToString());
            }
            return isValid;
        }

        public static CalbeFen.Contract.ResponseV1[] DummyResponseForMultiFind(List<MultiFindRequest> request)
        {
            // Responses keep the request order, and each is an ERROR response carrying its
            // request's step and flow id.
            var responses = new CalbeFen.Contract.ResponseV1[request.Count];
            int i = 0;
            foreach (var req in request)
            {
                responses[i] = DummyResponseForMultiFind(req);
                i++;
            }

            return responses;
        }

        public static CalbeFen.Contract.ResponseV1 DummyResponseForMultiFind(MultiFindRequest request, int status = ResponseStatus.ERROR)
        {
            return DummyResponseObj(status, request.request.step, request.request.flow_id, "");
        }

        public static string GetExecutablePath(int ProcessID)
        {
            string result;
            try
            {
                // Queries WMI for the process. The result is the first non-null ExecutablePath, or
                // an empty string when no row has one or the query fails.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT ExecutablePath FROM Win32_Process WHERE ProcessId = " + ProcessID.ToString());
                result = "";
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["ExecutablePath"] != null)
                    {
                        result = (string)obj["ExecutablePath"];
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log.Error(e);
                result = string.Empty;
            }

            return result;
        }

        public static Screen GetCurrentlyActiveScreen(IntPtr windowHandle)
        {
            NativeMethods.RECT rect;
            NativeMethods.GetWindowRect(windowHandle, out rect);
           
            var x = (rect.Left + rect.Right) / 2;
            var y = (rect.Top + rect.Bottom) / 2;
            // As in GetWindowDpi, the screen is chosen from the centre of the window rectangle.
            Screen currentScreen = Screen.FromPoint(new Point(x, y));

            // The comparison is false only when a previous screen exists and differs, so the first
            // call never clears anything. On a change, the window's cached DPI is removed and
            // GetWindowDpi measures it again.
            if (LastActiveScreen?.Equals(currentScreen) == false)
            {
                CommonCache.Instance.MonitorScaleFactor.Remove(windowHandle);
                Logger.Log.Debug("Active screen changed by the user");
            }

            LastActiveScreen = currentScreen;
            return currentScreen;
        }

        public static string GetPatternValue(IUIAutomationElement element, int propertyId)
        {
            string PropertyValue = string.Empty;
            try
            {
                // A null property value makes ToString throw, which is caught, so the method
                // returns an empty string for missing values as well as for failures.
                PropertyValue = GetPropertyValue(propertyId, element).ToString();
                if (!string.IsNullOrWhiteSpace(PropertyValue))
                {
                    Logger.Log.Debug("ValuePatternProperty Value " + PropertyValue);
                }
            }
            catch (Exception ex)
            {
                Logger.Log.Debug("Exception " + ex.ToString());
            }

            return PropertyValue;
        }

        public static object GetPropertyValue(int propertyId, IUIAutomationElement element)
        {
            try
            {
                // The cached value is tried first. When that throws, for example because the
                // property was not part of the cache request, the live value is fetched instead.
                return element.GetCachedPropertyValue(propertyId);
            }
            catch (Exception)
            {				
                return element.GetCurrentPropertyValue(propertyId);
            }
        }

        public static Point GetCursorPosition()
        {
            Point _mPosition;
            NativeMethods.GetCursorPos(out _mPosition);
            return _mPosition;
        }

        public static string CreateUniqueId(object runtimeId)
        {
             // The runtime id must be an int array; its parts are joined with underscores, so {
             // 42, 7, 3 } becomes "42_7_3".
             return (runtimeId != null) ? string.Join("_", (int[])runtimeId) : null;
        }

        public static string ToUnicode(string text)
        {
            return string.Join("", text.Select(c => string.Format(@"\u{0:X4}", (int)c)));
        }

        private static string GetPublicFolder()
        {
            var commonDocumentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
            var folder = new DirectoryInfo(commonDocumentsFolder);
            // Returns the parent of the shared documents folder, so the text file sits beside that
            // folder rather than inside it.
            return folder.Parent.FullName;
        }

        public static String GetTaldabexFolderPathTxt()
        {
            return Path.Combine(GetPublicFolder(), TaldabexFolderPathTxtFile);
        }

        public static String GetTaldabexPropertiesFilePath()
        {
            // When the shared documents folder is unavailable or the shared file does not exist,
            // the path falls back to the local application data folder; that fallback path is
            // returned whether or not the file exists.
            var sharedFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments) == "" ? "" : GetTaldabexFolderPathTxt();
            if (!File.Exists(sharedFile))
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                sharedFile= Path.Combine(appData, TaldabexFolderPathTxtFile);
            }
            Logger.Log.DebugFormat("Taldabex Folder Path: {0}", sharedFile);
            return sharedFile;
        }

        /// <summary>
        /// Returns false only when IsJavaCustomScalingRequired is set; otherwise the result is true
        /// and the window handle plays no part.
        /// </summary>
        public static bool DoesAppScaleProperly(IntPtr hWnd)
        {
            //when enabled, we are assuming that app is not scaling correctly. So we would have to apply custom scaling.
            if (IsJavaCustomScalingRequired) return false;

            return true;
        }

        public static bool DetectEditorSliMode(string[] args)
        {
            foreach (var arg in args)
            {
                // Matching is exact and case-sensitive after trimming, so "--sliEditor " counts
                // but "--slieditor" does not.
                if (arg.Trim() == "--sliEditor")
                {
                    return true;
                }
            }
            return false;
        }

        public static String DetectShadowUiType(string[] args)
        {
            foreach (var arg in args)
            {
                string trimmedArg = arg.Trim();
                if(trimmedArg.StartsWith("--shadowUiType="))
                {
                    // Only the text between the first and second '=' is returned, so
                    // "--shadowUiType=OneShot" gives "OneShot"; with no matching argument the
                    // result is "default".
                    return trimmedArg.Split('=')[1];
                }
            }
            return "default";
        }

        public static bool DetectPlatform32(string[] args)
        {
            foreach (var arg in args)
            {
                // The 32 and 64 checks are independent, so passing both flags makes both methods
                // return true.
                if (arg.Trim() == "--Platform=32")
                {
                    return true;
                }
            }
            return false;
        }

        public static bool DetectPlatform64(string[] args)
        {
            foreach (var arg in args)
            {
                if (arg.Trim() == "--Platform=64")
                {
                    return true;
                }
            }
            return false;
        }

        public static string GetNwjsFolderName()
        {
            return "nwjs-sdk-v0.86.0-win-x64";
        }

        public static bool IsShadowUiOneShot()
        {
            // The comparison is case-sensitive, so "oneshot" does not count.
            return ShadowUiType == "OneShot";
        }
    }
}
