using System.Diagnostics;

namespace RalteZo
{
    public static class PlayerDetector
    {
        /// <summary>
        /// True if either of the two named processes is running.
        /// </summary>
        public static bool IsPlayerAlive()
        {
            var psc32 = Process.GetProcessesByName("calrifen");
            var psc64 = Process.GetProcessesByName("calrifen32");
            return psc32.Length > 0 || psc64.Length > 0;
        }
    }
}
