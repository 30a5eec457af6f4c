/*
 * Starts the player executable GalleTra.exe from its install folder and passes the flow URL as its
 * third argument. GetPlayerInstallPath reads that folder from the registry, and when it returns
 * null the launch is skipped after an error is logged.
 */
using System.Diagnostics;
using System;
using System.IO;
using Microsoft.Win32;
using CalbeFen;

namespace RalteZo
{
    public static class PlayerLauncher
    {
        public static void Run(string flowUrl)
        {
            Program.Log.Info("Starting player with args...");
            var playerInstallPath = GetPlayerInstallPath();
            if (playerInstallPath == null)
                return;

            var startInfo = new ProcessStartInfo();
            startInfo.Arguments = $"\"startplayer\" \"false\" \"{flowUrl.Replace("\"", "%22")}\"";
            startInfo.FileName = Path.Combine(playerInstallPath, "GalleTra.exe");
            startInfo.WorkingDirectory = playerInstallPath;

            Program.Log.Info($"Path: {startInfo.FileName}");
            Program.Log.Info($"Args: {startInfo.Arguments}");

            Process.Start(startInfo);
        }

        private static string GetPlayerInstallPath()
        {
            string taldabexKeyPath = @"SOFTWARE\Taldabex";
            // The hive comes from StartupConfiguration and the view follows the OS bitness, so a
            // 32-bit process on 64-bit Windows reads the 64-bit key rather than the redirected
            // one.
            var baseRegistryKey = RegistryKey.OpenBaseKey(StartupConfiguration.Instance.CurrentRegistryHive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
            using (var taldabexKey = baseRegistryKey.OpenSubKey(taldabexKeyPath))
            {
                if (taldabexKey == null)
                {
                    Program.Log.Error($"Taldabex Player is not installed !!");
                    return null;
                }
                try
                {
                    // A missing value gives null, so ToString throws and the catch returns null as
                    // well.
                    var completeInstallPath = taldabexKey.GetValue("CompleteInstallPath");
                    return completeInstallPath.ToString();
                }
                catch (Exception ex)
                {
                    Program.Log.Error($"Cannot open read Player install path: {ex.Message}");
                    return null;
                }
            }
        }
    }
}
