/*
 * Counts thread creations per ThreadType. Increment adds to an hourly and a five-minute counter
 * under _lock. A background thread started through Start/Init wakes every five minutes. Once an
 * hour it writes the hourly counts at Info and clears both sets; otherwise it writes the
 * five-minute counts at Debug. Only counts recorded since the matching report are included. The
 * file also holds two property-only classes: resource usage figures, and per-level timeouts with
 * optional CPU and memory thresholds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalbeFen;

namespace CalbeFen.Observer
{
    public class ThreadCreationObserver : IDisposable
    {
        private static readonly TimeSpan InfoLogInterval = TimeSpan.FromHours(1);
        /// <summary>
        /// Because this equals the sleep interval, a Debug report can fire on nearly every wake
        /// that has counts.
        /// </summary>
        private static readonly TimeSpan DebugLogInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan SleepInterval = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Entries are created on first Increment. Types never incremented are reported as zero by
        /// BuildLogMessage.
        /// </summary>
        private readonly Dictionary<ThreadType, int> _infoCounters = new Dictionary<ThreadType, int>();
        private readonly Dictionary<ThreadType, int> _debugCounters = new Dictionary<ThreadType, int>();

        private static readonly Lazy<ThreadCreationObserver> _instance = new Lazy<ThreadCreationObserver>(() => new ThreadCreationObserver());
        public static ThreadCreationObserver Instance => _instance.Value;

        private readonly object _lock = new object();
        private Thread _workerThread;
        private DateTime _lastInfoLogTime = DateTime.UtcNow;
        private DateTime _lastDebugLogTime = DateTime.UtcNow;
        private bool _running = false;
        private bool _disposed = false;

        public void Init()
        {
            lock (_lock)
            {
                // Init starts at most one background worker and none after Dispose.
                if (_running || _disposed) return;
                _running = true;
                _workerThread = new Thread(Loop) { IsBackground = true };
                _workerThread.Start();
            }
        }
        
        public static void Start()
        {
            if (!CommonUtil.DisableMonitoring)
            {
                Instance.Init();
            }
        }

        public void Increment(ThreadType threadType)
        {
            if (CommonUtil.DisableMonitoring) return;
            lock (_lock)
            {
                // Missing keys are seeded with zero first, because the dictionary indexer throws
                // when reading an absent key.
                if (!_infoCounters.ContainsKey(threadType)) _infoCounters[threadType] = 0;
                if (!_debugCounters.ContainsKey(threadType)) _debugCounters[threadType] = 0;
                _infoCounters[threadType]++;
                _debugCounters[threadType]++;
            }
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    LogIfDue();
                }
                catch (Exception ex)
                {
                    Logger.Log.Error($"[Impact][ThreadCreationObserver] Exception in ThreadCreationObserver loop: {ex}");
                }
                Thread.Sleep(SleepInterval);
            }
        }

        private void LogIfDue()
        {
            var now = DateTime.UtcNow;
            bool didLog = false;
            lock (_lock)
            {
                // After Clear the dictionary is empty, so Any is false and no report is written
                // until a new Increment arrives. The clock does not move in the meantime.
                if (now - _lastInfoLogTime >= InfoLogInterval && _infoCounters.Values.Any(x => x > 0))
                {
                    Logger.Log.Info(BuildLogMessage(_infoCounters));
                    _infoCounters.Clear();
                    // The debug counts are also cleared here, so the Debug report does not repeat
                    // what the hourly one covered.
                    _debugCounters.Clear();
                    _lastInfoLogTime = now;
                    _lastDebugLogTime = now;
                    didLog = true;
                }
            }
            if (!didLog)
            {
                lock (_lock)
                {
                    if (now - _lastDebugLogTime >= DebugLogInterval && _debugCounters.Values.Any(x => x > 0))
                    {
                        Logger.Log.Debug(BuildLogMessage(_debugCounters));
                        _debugCounters.Clear();
                        _lastDebugLogTime = now;
                    }
                }
            }
        }

        /// <summary>
        /// Every ThreadType value is listed in the order Enum.GetValues gives, with absent types
        /// shown as 0, for example "A: 3, B: 0".
        /// </summary>
        private string BuildLogMessage(Dictionary<ThreadType, int> counters)
        {
            return "[Impact][ThreadCreationObserver] " + string.Join(", ", Enum.GetValues(typeof(ThreadType)).Cast<ThreadType>().Select(t =>
                $"{t}: {(counters.ContainsKey(t) ? counters[t] : 0)}"));
        }

        /// <summary>
        /// Join runs after _lock is released, so only the caller waits through the worker's
        /// current five-minute sleep; Increment callers are not held.
        /// </summary>
        public void Dispose()
        {
            Thread workerThread = null;
            lock (_lock)
            {
                if (!_disposed)
                {
                    _running = false;
                    workerThread = _workerThread;
                    _disposed = true;
                }
            }
            if (workerThread != null && workerThread.IsAlive)
                workerThread.Join();
        }
    }

    /// <summary>
    /// Holds peak and average CPU and memory, with the time each peak was seen. Memory values are
    /// longs.
    /// </summary>
    public class ResourceUsageStats
    {
        public double MaxCpu { get; set; }
        public DateTime MaxCpuTimestamp { get; set; }
        public double AvgCpu { get; set; }
        public long MaxMemory { get; set; }
        public DateTime MaxMemoryTimestamp { get; set; }
        public long AvgMemory { get; set; }
    }

    /// <summary>
    /// Holds separate Info and Debug timeouts in milliseconds. The thresholds are nullable, so null
    /// means no threshold was set.
    /// </summary>
    public class ProcessTimeouts
    {
        public int InfoTimeoutMs { get; set; }
        public int DebugTimeoutMs { get; set; }
        public double? CpuThreshold { get; set; }
        public long? MemoryThreshold { get; set; }
    }
}
