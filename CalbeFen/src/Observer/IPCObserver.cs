/*
 * Gathers IPC call durations and logs timing summaries. Each Process call stores a sample, made of
 * duration, UTC time and call type, in two lists under _lock. A background thread started through
 * Start/Init wakes every five minutes. Once an hour it writes an Info summary and clears both
 * lists; otherwise, every ten minutes, it writes a Debug summary and clears only the debug list.
 * Each summary gives the average, the longest call with its time and type, and the call count.
 * Dispose stops the loop and joins the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalbeFen;

namespace CalbeFen.Observer
{
    public class IPCObserver : IDisposable
    {
        private static readonly Lazy<IPCObserver> _instance = new Lazy<IPCObserver>(() => new IPCObserver());
        public static IPCObserver Instance => _instance.Value;
        /// <summary>
        /// The Info list covers the hourly window and the Debug list the ten-minute window. Both
        /// receive every sample.
        /// </summary>
        private readonly List<Tuple<TimeSpan, DateTime, string>> _infoIpcTimes = new List<Tuple<TimeSpan, DateTime, string>>();
        private readonly List<Tuple<TimeSpan, DateTime, string>> _debugIpcTimes = new List<Tuple<TimeSpan, DateTime, string>>();
        /// <summary>
        /// Each count rises with every add to its list and is zeroed when that list is cleared, so
        /// it equals the list's Count.
        /// </summary>
        private int _infoIpcCount = 0;
        private int _debugIpcCount = 0;

        private static readonly TimeSpan InfoLogInterval = TimeSpan.FromHours(1);
        private static readonly TimeSpan DebugLogInterval = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan SleepInterval = TimeSpan.FromMinutes(5);


        private readonly object _lock = new object();
        private Thread _workerThread;
        private DateTime _lastInfoLogTime = DateTime.UtcNow;
        private DateTime _lastDebugLogTime = DateTime.UtcNow;
        private bool _running = false;
        private bool _disposed = false;

        /// <summary>
        /// Only one worker thread is ever created, and none after Dispose. IsBackground lets the
        /// process exit while the thread sleeps.
        /// </summary>
        public void Init()
        {
            lock (_lock)
            {
                if (_running || _disposed) return;

                _running = true;
                _workerThread = new Thread(Loop)
                {
                    IsBackground = true
                };
                _workerThread.Start();
            }
        }
        
        /// <summary>
        /// The monitoring flag is checked here, so Init is only reached when monitoring is on.
        /// </summary>
        public static void Start()
        {
            if (!CommonUtil.DisableMonitoring)
            {
                Instance.Init();
            }
        }

        public void Process(TimeSpan ipcTime, string ipcCallType)
        {
            if (CommonUtil.DisableMonitoring)
            {
                return;
            }
            // The timestamp is taken before waiting for the lock, so it marks when the call was
            // reported.
            var now = DateTime.UtcNow;
            lock (_lock)
            {
                _infoIpcTimes.Add(Tuple.Create(ipcTime, now, ipcCallType));
                _debugIpcTimes.Add(Tuple.Create(ipcTime, now, ipcCallType));
                _infoIpcCount++;
                _debugIpcCount++;
            }
        }

        private void Loop()
        {
            // After Dispose clears _running, the loop only exits at its next check, which can be
            // up to five minutes later.
            while (_running)
            {
                try
                {
                    LogIfDue();
                }
                catch (Exception ex)
                {
                    // An exception is logged and the loop keeps running.
                    Logger.Log.Error($"[Impact][IPCObserver] Exception in IPCObserver loop: {ex}");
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
                // With no samples, nothing is logged and the clock is not advanced, so after a
                // quiet hour the summary fires at the first wake that has samples.
                if (_infoIpcTimes.Count > 0 && now - _lastInfoLogTime >= InfoLogInterval)
                {
                    double avg = _infoIpcTimes.Average(t => t.Item1.TotalSeconds);
                    // For samples of 0.2 s, 0.5 s and 0.3 s, the average is 0.333 s and the max is
                    // 0.5 s. On ties, the stable sort keeps the earliest-added sample.
                    var max = _infoIpcTimes.OrderByDescending(t => t.Item1).First();
                    double maxTime = max.Item1.TotalSeconds;
                    DateTime maxTimestamp = max.Item2;
                    string maxCallType = max.Item3;
                    Logger.Log.Info($"[Impact][IPCObserver] AverageTime: {avg:0.000}s, MaxTime: {maxTime:0.000}s, MaxTimestamp: {maxTimestamp:O}, IPCCallWithMaxTime: {maxCallType}, IpcCallCount: {_infoIpcCount}");
                    _infoIpcTimes.Clear();
                    // Clearing the debug data here stops the ten-minute summary from reporting the
                    // same samples again.
                    _debugIpcTimes.Clear();
                    _infoIpcCount = 0;
                    _debugIpcCount = 0;
                    _lastInfoLogTime = now;
                    _lastDebugLogTime = now;
                    didLog = true;
                }
            }
            // The Debug check runs only if no Info summary was written in this pass.
            if (!didLog)
            {
                lock (_lock)
                {
                    if (_debugIpcTimes.Count > 0 && now - _lastDebugLogTime >= DebugLogInterval)
                    {
                        double avg = _debugIpcTimes.Average(t => t.Item1.TotalSeconds);
                        var max = _debugIpcTimes.OrderByDescending(t => t.Item1).First();
                        double maxTime = max.Item1.TotalSeconds;
                        DateTime maxTimestamp = max.Item2;
                        string maxCallType = max.Item3;
                        Logger.Log.Debug($"[Impact][IPCObserver] AverageTime: {avg:0.000}s, MaxTime: {maxTime:0.000}s, MaxTimestamp: {maxTimestamp:O}, IPCCallWithMaxTime: {maxCallType}, IpcCallCount: {_debugIpcCount}");
                        _debugIpcTimes.Clear();
                        _debugIpcCount = 0;
                        _lastDebugLogTime = now;
                    }
                }
            }
        }

        /// <summary>
        /// Join runs after _lock is released, so the worker can finish its pass and Process callers
        /// are not held; this waits until the thread's sleep and loop end.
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
}
