/*
 * Holds the fixed process, file and shortcut names the app uses, as string constants and static
 * lists. Several lists are built from the constants, so renaming a constant such as FFMPEG_DLL,
 * NW_PROCESS or a shortcut name also changes every list that includes it. GalleTraCertificateList
 * reads StartupConfiguration once, when the class is first initialized. Its content is then fixed
 * and does not follow later changes to that setting.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalleTra
{
    public static class Constants
    {
        /// <summary>
        /// Four process names tied to Taldabex; the first entry is NW_PROCESS, so it follows any
        /// change to that constant.
        /// </summary>
        internal static IReadOnlyList<string> TaldabexProcesses = new List<string>
        {
            NW_PROCESS,
            "Editor.exe",
            "TaldabexEditorLauncher.exe",
            "TaldabexLocalServer.exe"
        };

        /// <summary>
        /// Three fixed names, plus TaldabexUpgraderProcess only when SLI is off. With IsSliEnabled
        /// true the list holds CalriFen.exe, CalriFen32.exe and TaldabexAppChooser.exe. With it
        /// false, TaldabexUpgrader.exe is appended as a fourth entry. ToList builds the result
        /// once, at type initialization.
        /// </summary>
        internal static readonly IReadOnlyList<string> GalleTraCertificateList =
            new List<string>
            {
                "CalriFen.exe",
                "CalriFen32.exe",
                "TaldabexAppChooser.exe"
            }.Concat(CalbeFen.StartupConfiguration.Instance.IsSliEnabled
                ? new List<string>()
                : new List<string> 
                { 
                    TaldabexUpgraderProcess 
                }).ToList();
        
        /// <summary>
        /// Preview-mode variant of GalleTraCertificateList that leaves out CalriFen32.exe and the
        /// upgrader, and does not depend on the SLI setting.
        /// </summary>
        internal static readonly IReadOnlyList<string> GalleTraCertificateListPreviewMode =
            new List<string>
            {
            "CalriFen.exe",
            "TaldabexAppChooser.exe"
            };
        /// <summary>
        /// Names of files no longer used; the first two entries are the Start Player and Stop
        /// Player shortcut names taken from the constants below.
        /// </summary>
        public static List<string> ObsoleteFiles = new List<string>
        {
            START_PLAYER_SHORTCUT,
            STOP_PLAYER_SHORTCUT,
            "UpdateRegistry.bat",
            "RemoveRegistry.bat",
            "TaldabexMonitor.exe",
            "TaldabexMonitor.exe.config",
            "TaldabexMonitor.pdb",
            "TaldabexSwitcher.exe",
            "TaldabexSwitcher.exe.config",
            "TaldabexSwitcher.pdb"
        };
        /// <summary>
        /// Files to remove from the source folder. This includes GalleTra.exe itself and the
        /// libraries it loads.
        /// </summary>
        public static List<string> ObsoleteFilesInSrc = new List<string>()
        {
            "Interop.UIAutomationClient.dll",
            "log4net.dll",
            "log4net.xml",
            "Microsoft.Win32.Registry.dll",
            "Microsoft.Win32.Registry.xml",
            "Newtonsoft.Json.dll",
            "Newtonsoft.Json.xml",
            "System.Drawing.Common.dll",
            "System.IO.FileSystem.Primitives.dll",
            "System.IO.Packaging.dll",
            "System.IO.Packaging.xml",
            "System.Security.AccessControl.dll",
            "System.Security.AccessControl.xml",
            "System.Security.Principal.Windows.dll",
            "System.Security.Principal.Windows.xml",
            "ZalsaNor.dll",
            "ZalsaNor.pdb",
            "CalbeFen.dll",
            "CalbeFen.pdb",
            "GalleTra.exe",
            "GalleTra.exe.config",
            "GalleTra.pdb"
        };
        /// <summary>
        /// Folder name, not a const, that MsStoreHelper creates under the GalleTra folder in local
        /// app data.
        /// </summary>
        internal static string TALDABEX_DATA_FOLDER = "TaldabexData";
        internal const string TaldabexUpgraderProcess = "TaldabexUpgrader.exe";
        internal const string ZenroNexProcess = "ZenroNex.exe";
        internal const string PLAYER = "PLAYER";
        internal const string GALLETRA = "GalleTra";
        internal const string TALDABEX_APP_SWITCHER = "TaldabexAppSwitcher.exe";
        internal const string GALLETRA_EXE = "GalleTra.exe";
        internal const string ZENRONEX_EXE = "ZenroNex.exe";
        internal const string START_PLAYER_SHORTCUT = "Start Player.lnk";
        internal const string START_HEALTH_CHECKER_SHORTCUT = "Start Health Checker.lnk";
        internal const string STOP_PLAYER_SHORTCUT = "Stop Player.lnk";
        internal const string MONITOR_SHORTCUT = "TaldabexMonitor.lnk";
        internal const string START_PLAYER_SHORTCUT_DESC = "Shortcut to start GalleTra";
        internal const string START_HEALTH_CHECKER_DESC = "Shortcut to start Taldabex Health Checker";
        internal const string STOP_PLAYER_SHORTCUT_DESC = "Shortcut to stop GalleTra";
        internal const string FFMPEG_DLL = "ffmpeg.dll";
        internal const string TALDABEX_EDITOR = "Taldabex Studio";
        /// <summary>
        /// This name is used by TaldabexProcesses and NwjsFiles, so changing it changes both lists.
        /// </summary>
        internal const string NW_PROCESS = "nw.exe";
        public static List<string> NwjsFiles = new List<string>
            {
                "icudtl.dat",
                "node.dll",
                "nw_elf.dll",
                "resources.pak",
                "v8_context_snapshot.bin",
                "nw.dll",
                FFMPEG_DLL,
                NW_PROCESS,
            };
    }
}
