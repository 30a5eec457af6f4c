/*
 * Reports whether a process named calrifen or calrifen32 is running, and Program uses this to
 * choose between its two launchers.
 */
using System.Diagnostics;

namespace RalteZo
{
    public static class PlayerDetector
    {
        public static bool IsPlayerAlive()
        {
            var playerProcesses = Process.GetProcessesByName("calrifen");
            var player32Processes = Process.GetProcessesByName("calrifen32");
            return playerProcesses.Length > 0 || player32Processes.Length > 0;
        }
    }
}
