/*
 * Counts and logs finder calls. Each Record call writes one line for that call and adds to a
 * per-method tally, using Error when the call took over two seconds and Debug otherwise. A
 * background task started by Start wakes every five minutes. It writes the tallies as an Info
 * summary once an hour, or else as a Debug summary every ten minutes, and zeroes only the tally it
 * reported. Record and LogStats share the tallies under _logLock. Dispose cancels the task and
 * waits for it to end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalbeFen;
using CalbeFen.Contract;

namespace CalbeFen.Observer
{
    public class FinderObserver : IDisposable
    {
        private static readonly Lazy<FinderObserver> _instance = new Lazy<FinderObserver>(() => new FinderObserver());
        public static FinderObserver Instance => _instance.Value;


        /// <summary>
        /// Keys come from GetMethodKey, so the dictionary holds at most five entries: four named
        /// methods plus "Other".
        /// </summary>
        private readonly ConcurrentDictionary<string, FinderStats> _statsByMethod = new ConcurrentDictionary<string, FinderStats>();
        /// <summary>
        /// The dictionary is concurrent, but the FinderStats fields are plain ints, so increments,
        /// reads and resets all take this lock.
        /// </summary>
        private readonly object _logLock = new object();

        private DateTime _lastInfoLogTime = DateTime.UtcNow;
        private DateTime _lastDebugLogTime = DateTime.UtcNow;

        private readonly TimeSpan InfoLogInterval = TimeSpan.FromHours(1);
        private readonly TimeSpan DebugLogInterval = TimeSpan.FromMinutes(10);
        private readonly TimeSpan SleepInterval = TimeSpan.FromMinutes(5);
        private readonly TimeSpan ErrorThreshold = TimeSpan.FromSeconds(2);

        private CancellationTokenSource _cts;
        private Task _logTask;
        private bool _running = false;
        private bool _disposed = false;

        /// <summary>
        /// The two tallies are zeroed independently, each by its own summary, so each one counts
        /// calls made since its own last report.
        /// </summary>
        private class FinderStats
        {
            public int InfoCount;
            public int DebugCount;
        }

        public void Start()
        {
            // Calling Start again while the loop runs does nothing, and when monitoring is
            // disabled no task is ever started.
            if (_running || CommonUtil.DisableMonitoring) return;
            _cts = new CancellationTokenSource();
            // The task takes the token so that Dispose can end both the loop check and the pending
            // delay.
            _logTask = Task.Run(LogLoop, _cts.Token);
            _running = true;
        }

        public void Record(string method, Request request, TimeSpan duration, string algorithm, int cacheCount, int numberOfElements)
        {
            if (request == null || _disposed) return;

            if (CommonUtil.DisableMonitoring) return;

            if (request == null) return;

            // A null method becomes an empty string, which GetMethodKey maps to "Other" and which
            // logs as a blank name.
            var nativeMethod = method ?? string.Empty;
            string key = GetMethodKey(nativeMethod);
            var stats = _statsByMethod.GetOrAdd(key, _ => new FinderStats());
            lock (_logLock)
            {
                stats.InfoCount++;
                stats.DebugCount++;
            }

            // The handle stays IntPtr.Zero when wnd_handle is null or Convert.ToInt64 cannot
            // convert it, because the exception is swallowed.
            IntPtr windowHandle = IntPtr.Zero;
            try
            {
                if (request.wnd_handle != null)
                    windowHandle = new IntPtr(Convert.ToInt64(request.wnd_handle));
            }
            catch
            {
            }

            string logMessage = $"[Observability][Finder] Method: {nativeMethod}, WindowHandle: {windowHandle}, Elements: {numberOfElements}, CacheCount: {cacheCount}, Algorithm: {algorithm}, Duration: {duration.TotalMilliseconds:0.0}ms";

            // The comparison is strict: a call of exactly 2000 ms logs at Debug, while one of 2500
            // ms logs at Error.
            if (duration > ErrorThreshold)
            {
                Logger.Log.Error(logMessage);
            }
            else
            {
                Logger.Log.Debug(logMessage);
            }
        }

        /// <summary>
        /// Any name outside the four listed, including the empty string, falls into "Other".
        /// </summary>
        private string GetMethodKey(string nativeMethod)
        {
            switch (nativeMethod)
            {
                case "desktop_get_element_by_type": return "ElementsByType";
                case "desktop_get_element_by_condition": return "ElementsByCondition";
                case "desktop_get_elements_for_multifind": return "ElementsForMultifind";
                case "desktop_get_elements_for_multifind_segmentation": return "ElementsForMultifindSegmentation";
                default: return "Other";
            }
        }

        /// <summary>
        /// Intervals are checked only when the loop wakes, every five minutes, so a Debug summary
        /// comes due at the second wake, about ten minutes in. An hourly Info summary also resets
        /// the Debug clock, so the same pass never writes both. On cancellation, Task.Delay throws
        /// and ends the task.
        /// </summary>
        private async Task LogLoop()
        {
            while (!_cts.Token.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    if (now - _lastInfoLogTime >= InfoLogInterval)
                    {
                        LogStats(true);
                        _lastInfoLogTime = now;
                        _lastDebugLogTime = now;
                    }
                    else if (now - _lastDebugLogTime >= DebugLogInterval)
                    {
                        LogStats(false);
                        _lastDebugLogTime = now;
                    }
                }
                catch { }

                await Task.Delay(SleepInterval, _cts.Token);
            }
        }

        private void LogStats(bool isInfo)
        {
            lock (_logLock)
            {
                var parts = new List<string>();

                // The fixed list makes every key appear in the summary, even with zero. GetOrAdd
                // creates any entry that Record has not yet made.
                string[] methodKeys = { "ElementsByType", "ElementsByCondition", "ElementsForMultifind", "ElementsForMultifindSegmentation", "Other" };

                foreach (var key in methodKeys)
                {
                    var stats = _statsByMethod.GetOrAdd(key, _ => new FinderStats());
                    int count = isInfo ? stats.InfoCount : stats.DebugCount;
                    parts.Add($"{key}: {count}");
                    // Only the reported tally is zeroed. The other one keeps counting toward its
                    // own next summary.
                    if (isInfo) stats.InfoCount = 0;
                    else stats.DebugCount = 0;
                }

                string log = "[Observability][Finder] " + string.Join(", ", parts);
                if (isInfo)
                    Logger.Log.Info(log);
                else
                    Logger.Log.Debug(log);
            }
        }

        /// <summary>
        /// Setting _disposed makes later Record calls return early. Cancel interrupts the delay,
        /// and the resulting exception from Wait is swallowed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;

            if (_cts != null)
            {
                _cts.Cancel();
                try { _logTask?.Wait(); } catch { }
                _cts.Dispose();
            }
        }
    }
}
