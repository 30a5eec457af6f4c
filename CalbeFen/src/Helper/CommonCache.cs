using System;
using System.Collections.Generic;

namespace CalbeFen.Helper
{
    /// <summary>
    /// Lazy singleton for lookups by handle and by pid. Neither creation nor the dictionaries are
    /// thread-safe, and no entry is ever removed.
    /// </summary>
    public class CommonCache
    {
        private static CommonCache _instance;
        public Dictionary<IntPtr, bool> NwjsHandles { get; private set; } = new Dictionary<IntPtr, bool>();
        public Dictionary<IntPtr, string> ClassNames { get; private set; } = new Dictionary<IntPtr, string>();
        
        public Dictionary<int, string> ProcessNamesDict { get; private set; } = new Dictionary<int, string>();
        
        public Dictionary<IntPtr, int> ProcessHandlesDict { get; private set; } = new Dictionary<IntPtr, int>();
        
        public HashSet<int> TaldabexTrackedTargetProcesses { get; private set; } = new HashSet<int>();
        
        public Dictionary<int, string> ExecutablePaths { get; private set; } = new Dictionary<int, string>();
        
        /// <summary>
        /// The scale factor is stored as uint here, while callers use double factors.
        /// </summary>
        public Dictionary<IntPtr, uint> MonitorScaleFactor { get; private set; } = new Dictionary<IntPtr, uint>();
        
        public Dictionary<IntPtr, IntPtr> MainWindowHandles { get; private set; } = new Dictionary<IntPtr, IntPtr>();
        
        public Dictionary<int, IntPtr> MainWindowHandlesPid { get; private set; } = new Dictionary<int, IntPtr>();

        private CommonCache()
        {
            
        }
        
        public static CommonCache Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new CommonCache();
                }

                return _instance;
            }
        }
    }
}
