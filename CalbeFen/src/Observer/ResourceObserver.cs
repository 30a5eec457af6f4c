/*
 * Samples the CPU and memory use of named processes, and of PIDs added at runtime, and logs
 * per-name summaries and threshold breaches. Init registers names with their timeouts. Start
 * launches a background thread that samples every SampleRateInSeconds and rechecks names that had
 * no running process at most once per ten seconds. All state lives in dictionaries keyed by PID or
 * by process name. Init, MonitorProcess, GetStats, GetTimeouts and each sampling pass take _lock,
 * while Dispose walks the process cache without it. Each PID keeps separate info and debug
 * histories and stats, so the two log levels run on their own timeouts and clear their samples
 * independently.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CalbeFen.Contract;
using System.Diagnostics;

namespace CalbeFen.Observer
{
    /// <summary>
    /// ------------------------------------- IMPORTANT NOTE -------------------------------------- 
    /// Process name can be given without .exe extension. E.g. instead of using "main.exe", use "main"
    /// </summary>

    public class ResourceObserver: IDisposable
    {
        /// <summary>
        /// Lazy builds the single instance on first access to Instance. Construction registers
        /// nothing, so Init or MonitorProcess still has to add processes.
        /// </summary>
        private static readonly Lazy<ResourceObserver> _instance = new Lazy<ResourceObserver>(() => new ResourceObserver());
        public static ResourceObserver Instance => _instance.Value;
        /// <summary>
        /// Name-to-PIDs and PID-to-name are kept in step. A registered PID goes into both maps, and
        /// a PID found to have exited is removed from both.
        /// </summary>
        private readonly Dictionary<string, List<int>> _processNameToPids = new Dictionary<string, List<int>>();
        private readonly Dictionary<int, string> _pidToName = new Dictionary<int, string>();
        /// <summary>
        /// The info and debug histories receive the same samples. They differ only in when each is
        /// cleared, which is after its own summary is logged.
        /// </summary>
        private readonly Dictionary<int, List<double>> _infoCpuHistory = new Dictionary<int, List<double>>();
        private readonly Dictionary<int, List<double>> _debugCpuHistory = new Dictionary<int, List<double>>();
        private readonly Dictionary<int, List<long>> _infoMemoryHistory = new Dictionary<int, List<long>>();
        private readonly Dictionary<int, List<long>> _debugMemoryHistory = new Dictionary<int, List<long>>();
        /// <summary>
        /// Stats objects are updated in place after every sample, so the maxima they hold carry
        /// over from one summary period to the next.
        /// </summary>
        private readonly Dictionary<int, ResourceUsageStats> _infoStats = new Dictionary<int, ResourceUsageStats>();
        private readonly Dictionary<int, ResourceUsageStats> _debugStats = new Dictionary<int, ResourceUsageStats>();
        /// <summary>
        /// Previous cumulative CPU time and sample time per PID. The CPU percentage comes from the
        /// difference between two samples, and TimeSpan.Zero means no baseline yet.
        /// </summary>
        private readonly Dictionary<int, TimeSpan> _lastTotalProcessorTime = new Dictionary<int, TimeSpan>();
        private readonly Dictionary<int, DateTime> _lastSampleTime = new Dictionary<int, DateTime>();
        /// <summary>
        /// Process objects reused between samples instead of being looked up each pass. An entry is
        /// disposed and removed once it reports exit, and all remaining entries are disposed in
        /// Dispose.
        /// </summary>
        private readonly Dictionary<int, Process> _processCache = new Dictionary<int, Process>();
        private readonly Dictionary<string, ProcessTimeouts> _timeouts = new Dictionary<string, ProcessTimeouts>();
        /// <summary>
        /// Start of the current info and debug periods per name. Init and MonitorProcess set these
        /// to the registration time, so the first summary comes one full timeout later.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastInfoLogTime = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _lastDebugLogTime = new Dictionary<string, DateTime>();

        private readonly object _lock = new object();
        private bool _running = false;
        private Thread _workerThread;
        private bool _disposed = false;

        /// <summary>
        /// Names that had no running process when Init ran. CheckAndAddMissingProcesses retries
        /// them and drops each one as soon as a match is found.
        /// </summary>
        private readonly HashSet<string> _missingProcessNames = new HashSet<string>();
        private DateTime _lastMissingCheckTime = DateTime.UtcNow;
        private const int MissingProcessCheckIntervalMs = 10000; // 10 seconds
        /// <summary>
        /// Set at construction, so the first system median CPU line appears ten minutes after the
        /// instance is created.
        /// </summary>
        private DateTime _lastSystemMedianCpuLogTime = DateTime.UtcNow;
        private const int SystemMedianCpuLogTimeoutMs = 600000; // 10 minutes (600,000 ms)
        /// <summary>
        /// MinValue lets the first loop error be logged at once.
        /// </summary>
        private DateTime _lastSampleLoopErrorLogTime = DateTime.MinValue;
        private const int SampleLoopErrorLogThrottleMs = 1800000; // 30 minutes (1,800,000 ms)

        /// <summary>
        /// Read by SampleLoop on every pass. Start overwrites it from CommonUtil, and a value of
        /// zero or below ends the loop.
        /// </summary>
        public int SampleRateInSeconds = 5;
        /// <summary>
        /// Kept per process name, not per PID, so all PIDs under one name share a single
        /// once-a-minute limit on threshold messages. MinValue lets the first breach log
        /// immediately.
        /// </summary>
        private readonly Dictionary<string, DateTime> _lastCpuThresholdLogTime = new Dictionary<string, DateTime>();
        private readonly Dictionary<string, DateTime> _lastMemoryThresholdLogTime = new Dictionary<string, DateTime>();
        private const int ThresholdExceededLogThrottleMs = 60000; // 1 minute

        // Methods:
        // Init must be called before calling any other methods
        public void Init(Dictionary<string, ProcessTimeouts> processNameTimeouts)
        {
            // Adds each name with its timeouts. Calling Init again overwrites the timeouts of the
            // names given but keeps their log timers and the history of PIDs already known.
            lock (_lock)
            {
                // Snapshot of the PIDs already tracked, so a PID found again keeps its current
                // history instead of being reset.
                HashSet<int> _existingProcessIds = new HashSet<int>(_pidToName.Keys);
                foreach (var kvp in processNameTimeouts)
                {
                    var processName = kvp.Key;
                    var timeouts = kvp.Value;
                    var matchedProcesses = Process.GetProcessesByName(processName);
                    _timeouts[processName] = timeouts;                    
                    if (!_processNameToPids.ContainsKey(processName)) _processNameToPids[processName] = new List<int>();
                    if (!_lastInfoLogTime.ContainsKey(processName)) _lastInfoLogTime[processName] = DateTime.UtcNow;
                    if (!_lastDebugLogTime.ContainsKey(processName)) _lastDebugLogTime[processName] = DateTime.UtcNow;
                    if (!_lastCpuThresholdLogTime.ContainsKey(processName)) _lastCpuThresholdLogTime[processName] = DateTime.MinValue;
                    if (!_lastMemoryThresholdLogTime.ContainsKey(processName)) _lastMemoryThresholdLogTime[processName] = DateTime.MinValue;
                    // A name with no process yet stays registered with an empty PID list and is
                    // left for the periodic recheck.
                    if (matchedProcesses.Length == 0)
                    {
                        _missingProcessNames.Add(processName);
                    }
                    foreach (var proc in matchedProcesses)
                    {
                        int pid = proc.Id;

                        if (_existingProcessIds.Contains(pid))
                        {
                            continue;
                        }
                        // Adding to the snapshot stops a PID returned twice in this call from
                        // being registered twice.
                        _existingProcessIds.Add(pid);
                        _processNameToPids[processName].Add(pid);
                        _pidToName[pid] = processName;
                        _infoCpuHistory[pid] = new List<double>();
                        _infoMemoryHistory[pid] = new List<long>();
                        _debugCpuHistory[pid] = new List<double>();
                        _debugMemoryHistory[pid] = new List<long>();
                        _infoStats[pid] = new ResourceUsageStats();
                        _debugStats[pid] = new ResourceUsageStats();
                        // Zero marks a missing CPU baseline, so the first CPU sample only records
                        // the baseline.
                        _lastTotalProcessorTime[pid] = TimeSpan.Zero;
                        _lastSampleTime[pid] = DateTime.UtcNow;
                    }
                }
            }
        }

        // Start() begins the continuous monitoring loop using a background thread
        public void Start()
        {
            // A repeat call returns while the loop is running. When CommonUtil disables
            // monitoring, no thread starts and no samples are taken.
            if (_running || CommonUtil.DisableMonitoring)
                return;

            // The field initializer of 5 only applies until Start replaces it with the configured
            // rate.
            SampleRateInSeconds = CommonUtil.PerformanceSampleRateInSeconds;
            Logger.Log.Info($"[ResourceObserver] Starting with SampleRateInSeconds: {SampleRateInSeconds}");
            _running = true;
            // As a background thread it does not keep the process alive at exit.
            _workerThread = new Thread(SampleLoop) { IsBackground = true };
            _workerThread.Start();
        }


        private Process GetOrCreateProcessInstance(int pid)
        {
            // Returns the cached Process while it reports still running. Otherwise it looks the
            // PID up again, and null means no process has that PID now, which the caller treats as
            // an exit.
            if (_processCache.TryGetValue(pid, out Process cachedProc))
            {
                if (!cachedProc.HasExited)
                    return cachedProc;

                // Cached process exited, remove and dispose
                cachedProc.Dispose();
                _processCache.Remove(pid);
            }

            try
            {
                var proc = Process.GetProcessById(pid);
                _processCache[pid] = proc;
                return proc;
            }
            catch
            {
                // Process doesn't exist
                return null;
            }
        }

        /*Samples the resource usage for each tracked process in a thread-safe manner.
         It captures CPU and memory usage data, aggregates statistics, and logs resource limit violations based on configured thresholds.*/
        private void Sample(object state)
        {
            // Per-PID samples and stats are refreshed first, so the per-name averages and the
            // clearing of histories that follows work on this pass's values.
            lock (_lock)
            {
                SampleAllPids();
                AggregateAndLogPerProcessName();
                LogSystemMedianCpuIfDue();
            }
        }

        private void SampleAllPids()
        {
            // A failure on one PID is logged and the loop moves on to the rest. A copy is walked so
            // that an exited PID can be dropped on the way.
            foreach (var kvp in _pidToName.ToList())
            {
                int pid = kvp.Key;
                try
                {
                    var proc = GetOrCreateProcessInstance(pid);
                    if (proc == null)
                    {
                        // The process has exited: its PID and stats leave the per-name figures.
                        _processNameToPids[kvp.Value].Remove(pid);
                        _pidToName.Remove(pid);
                        _infoStats.Remove(pid);
                        _debugStats.Remove(pid);
                        continue;
                    }

                    // Memory is sampled before CPU, and both come before the stats update, so
                    // UpdateStats and the threshold checks see this pass's values.
                    SampleMemory(pid, proc);
                    SampleCpu(pid, proc);
                    UpdateStats(pid, isInfo: true);
                    UpdateStats(pid, isInfo: false);

                    string processName = _pidToName[pid];
                    // Every name in _pidToName was given timeouts by Init or MonitorProcess, so
                    // this lookup finds an entry.
                    var timeouts = _timeouts[processName];
                    LogCpuThresholdExceededIfAny(pid, processName, timeouts);
                    LogMemoryThresholdExceededIfAny(pid, processName, timeouts);
                }
                catch (Exception ex)
                {
                    // Only the message is logged. The loop carries on with the next PID, and the
                    // same PID is tried again on the next pass.
                    Logger.Log.Error($"[ResourceObserver] Error sampling process with PID {pid}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Compares only the latest info CPU sample, not the average. For example, with a threshold
        /// of 80 and a last sample of 85.3, the log shows 85.30%, and no further CPU breach for
        /// that name is logged for 60 s.
        /// </summary>
        private void LogCpuThresholdExceededIfAny(int pid, string processName, ProcessTimeouts timeouts)
        {
            // Count is zero on a PID's first pass, when only the CPU baseline is taken, so nothing
            // is checked then.
            if (timeouts.CpuThreshold.HasValue && _infoCpuHistory[pid].Count > 0)
            {
                double lastCpu = _infoCpuHistory[pid].Last();
                if (lastCpu > timeouts.CpuThreshold.Value)
                {
                    DateTime lastCpuLog = _lastCpuThresholdLogTime[processName];
                    DateTime nowCpu = DateTime.UtcNow;
                    if ((nowCpu - lastCpuLog).TotalMilliseconds >= ThresholdExceededLogThrottleMs)
                    {
                        Logger.Log.Error($"[Impact][ResourceLimitExceeded] Process: {processName}, Metric: Cpu, CurrentValue: {lastCpu:F2}%, Threshold: {timeouts.CpuThreshold.Value:F2}%");
                        _lastCpuThresholdLogTime[processName] = nowCpu;
                    }
                }
            }
        }

        private void LogMemoryThresholdExceededIfAny(int pid, string processName, ProcessTimeouts timeouts)
        {
            if (timeouts.MemoryThreshold.HasValue && _infoMemoryHistory[pid].Count > 0)
            {
                long lastMem = _infoMemoryHistory[pid].Last();
                // MemoryThreshold is in megabytes. For example, 512 gives 512 × 1024 × 1024 =
                // 536,870,912 bytes, compared against the latest working set. The 1024L factors
                // keep the product in long.
                long thresholdBytes = timeouts.MemoryThreshold.Value * 1024L * 1024L;
                if (lastMem > thresholdBytes)
                {
                    DateTime lastMemLog = _lastMemoryThresholdLogTime[processName];
                    DateTime nowMem = DateTime.UtcNow;
                    if ((nowMem - lastMemLog).TotalMilliseconds >= ThresholdExceededLogThrottleMs)
                    {
                        // The current value is shown in whole megabytes by integer division. For
                        // example, 600,000,000 bytes is shown as 572 MB.
                        Logger.Log.Error($"[Impact][ResourceLimitExceeded] Process: {processName}, Metric: Memory, CurrentValue: {lastMem / (1024 * 1024)} MB, Threshold: {timeouts.MemoryThreshold.Value} MB");
                        _lastMemoryThresholdLogTime[processName] = nowMem;
                    }
                }
            }
        }

        private void SampleMemory(int pid, Process proc)
        {
            // Store memory usage in bytes
            long memUsage = proc.WorkingSet64;
            // The ContainsKey checks skip a PID whose histories were never created instead of
            // throwing.
            if (_infoMemoryHistory.ContainsKey(pid))
                _infoMemoryHistory[pid].Add(memUsage);
            if (_debugMemoryHistory.ContainsKey(pid))
                _debugMemoryHistory[pid].Add(memUsage);
        }

        /// <summary>
        /// The percentage is the share of all cores used since the last sample. For example, 200 ms
        /// of CPU time over 5,000 ms on 4 processors gives 100 × 200 / (4 × 5,000) = 1%.
        /// </summary>
        private void SampleCpu(int pid, Process proc)
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan cpuTime = proc.TotalProcessorTime;
            // The first sample only stores the baseline and records no percentage, so a PID needs
            // two passes before it has CPU data.
            if (_lastTotalProcessorTime[pid] != TimeSpan.Zero)
            {
                double cpuUsedMs = (cpuTime - _lastTotalProcessorTime[pid]).TotalMilliseconds;
                double totalMsPassed = (now - _lastSampleTime[pid]).TotalMilliseconds;
                // Use double for cpuPercent
                double cpuPercent = 100.0 * cpuUsedMs / (Environment.ProcessorCount * totalMsPassed);
                if (_infoCpuHistory.ContainsKey(pid))
                    _infoCpuHistory[pid].Add(cpuPercent);
                if (_debugCpuHistory.ContainsKey(pid))
                    _debugCpuHistory[pid].Add(cpuPercent);
            }
            // The baseline is updated on every pass, whether or not a percentage was recorded.
            _lastTotalProcessorTime[pid] = cpuTime;
            _lastSampleTime[pid] = now;
        }

        /// <summary>
        /// A new maximum is taken from the current history and kept only if it is higher than the
        /// stored one, so maxima carry over across summaries that clear the history. Averages are
        /// recomputed from the whole current history. An empty history resets the maximum and
        /// average to zero but keeps the old timestamps.
        /// </summary>
        private void UpdateStats(int pid, bool isInfo)
        {
            var cpuHistory = isInfo ? _infoCpuHistory[pid] : _debugCpuHistory[pid];
            var memoryHistory = isInfo ? _infoMemoryHistory[pid] : _debugMemoryHistory[pid];
            var stats = isInfo ? _infoStats[pid] : _debugStats[pid];
            if (cpuHistory.Count > 0)
            {
                double prevMaxCpu = stats.MaxCpu;
                double newMaxCpu = cpuHistory.Max();
                if (newMaxCpu > prevMaxCpu)
                {
                    stats.MaxCpu = newMaxCpu;
                    // SampleCpu has just updated _lastSampleTime, so this is the time of the
                    // current sample.
                    stats.MaxCpuTimestamp = _lastSampleTime[pid];
                }
                stats.AvgCpu = cpuHistory.Average();
            }
            else
            {
                stats.MaxCpu = 0;
                stats.AvgCpu = 0;
            }
            if (memoryHistory.Count > 0)
            {
                long prevMaxMem = stats.MaxMemory;
                long newMaxMem = memoryHistory.Max();
                if (newMaxMem > prevMaxMem)
                {
                    stats.MaxMemory = newMaxMem;
                    stats.MaxMemoryTimestamp = _lastSampleTime[pid];
                }
                // The cast truncates the memory average to whole bytes.
                stats.AvgMemory = (long)memoryHistory.Average();
            }
            else
            {
                stats.MaxMemory = 0;
                stats.AvgMemory = 0;
            }
        }

        private void AggregateAndLogPerProcessName()
        {
            foreach (var processName in _processNameToPids.Keys)
            {
                var pids = _processNameToPids[processName];
                // Names with no live PID are skipped, including names still waiting in the missing
                // set.
                if (pids.Count == 0) continue;

                DateTime now = DateTime.UtcNow;

                // Only log Info if its timeout is due, otherwise log Debug if due
                bool loggedInfo = LogInfoIfDue(processName, pids, now);
                // When info logs, debug waits even if it is due. Its timer is not reset, so it
                // logs on the next pass where info is not due.
                if (!loggedInfo)
                {
                    LogDebugIfDue(processName, pids, now);
                }
            }
        }

        private bool LogInfoIfDue(string processName, List<int> pids, DateTime now)
        {
            // A timeout of zero or below turns off info summaries for that name.
            int infoTimeout = _timeouts[processName].InfoTimeoutMs;
            if (infoTimeout > 0 && (now - _lastInfoLogTime[processName]).TotalMilliseconds >= infoTimeout)
            {
                var stats = pids.Where(pid => _infoStats.ContainsKey(pid)).Select(pid => _infoStats[pid]).ToList();
                // With no stats there is no log and the timer is not reset, so the check runs
                // again next pass.
                if (stats.Count == 0) return false;
                // The logged MaxCpu is the mean of the per-PID maxima, not their peak. PIDs with
                // maxima of 40 and 20 log 30.00%, while the timestamp comes from the PID at 40.
                double avgMax = stats.Average(s => s.MaxCpu);
                double avgAvg = stats.Average(s => s.AvgCpu);
                long avgMemMax = (long)stats.Average(s => s.MaxMemory);
                long avgMemAvg = (long)stats.Average(s => s.AvgMemory);

                // Find the timestamps corresponding to the highest CPU and memory values
                DateTime maxCpuTimestamp = stats.OrderByDescending(s => s.MaxCpu).FirstOrDefault()?.MaxCpuTimestamp ?? DateTime.MinValue;
                DateTime maxMemTimestamp = stats.OrderByDescending(s => s.MaxMemory).FirstOrDefault()?.MaxMemoryTimestamp ?? DateTime.MinValue;

                // The megabyte figures use integer division twice, so values under 1 MB show as 0.
                Logger.Log.Info(
                    $"[Impact][ResourceObserver] Process: {processName}, " +
                    $"MaxCpu: {avgMax:F2}%, MaxCpuTimeStamp: {maxCpuTimestamp:O}, AvgCpu: {avgAvg:F2}%, " +
                    $"MaxMemory: {avgMemMax / 1024 / 1024} MB, MaxMemoryTimeStamp: {maxMemTimestamp:O}, AvgMemory: {avgMemAvg / 1024 / 1024} MB");
                // Starts a new period and empties the info histories of all PIDs under the name.
                // The stats objects keep their maxima.
                _lastInfoLogTime[processName] = now;
                ClearInfoSampleData(processName);
                return true;
            }
            return false;
        }

        private void LogDebugIfDue(string processName, List<int> pids, DateTime now)
        {
            // Works like the info path, but on the debug stats, debug timer and debug histories. A
            // timeout of zero or below turns it off.
            int debugTimeout = _timeouts[processName].DebugTimeoutMs;
            if (debugTimeout > 0 && (now - _lastDebugLogTime[processName]).TotalMilliseconds >= debugTimeout)
            {
                var stats = pids.Where(pid => _debugStats.ContainsKey(pid)).Select(pid => _debugStats[pid]).ToList();
                if (stats.Count == 0) return;
                double avgMax = stats.Average(s => s.MaxCpu);
                double avgAvg = stats.Average(s => s.AvgCpu);
                long avgMemMax = (long)stats.Average(s => s.MaxMemory);
                long avgMemAvg = (long)stats.Average(s => s.AvgMemory);

                // Find the timestamps corresponding to the highest CPU and memory values
                DateTime maxCpuTimestamp = stats.OrderByDescending(s => s.MaxCpu).FirstOrDefault()?.MaxCpuTimestamp ?? DateTime.MinValue;
                DateTime maxMemTimestamp = stats.OrderByDescending(s => s.MaxMemory).FirstOrDefault()?.MaxMemoryTimestamp ?? DateTime.MinValue;

                Logger.Log.Debug(
                    $"[Impact][ResourceObserver] Process: {processName}, " +
                    $"MaxCpu: {avgMax:F2}%, MaxCpuTimeStamp: {maxCpuTimestamp:O}, AvgCpu: {avgAvg:F2}%, " +
                    $"MaxMemory: {avgMemMax / 1024 / 1024} MB, MaxMemoryTimeStamp: {maxMemTimestamp:O}, AvgMemory: {avgMemAvg / 1024 / 1024} MB");
                _lastDebugLogTime[processName] = now;
                ClearDebugSampleData(processName);
            }
        }

        /// <summary>
        /// Only the histories are emptied. The stats objects and CPU baselines stay, so the next
        /// CPU sample still has a baseline to compare against.
        /// </summary>
        private void ClearInfoSampleData(string processName)
        {
            if (!_processNameToPids.ContainsKey(processName))
                return;
            foreach (var pid in _processNameToPids[processName])
            {
                if (_infoCpuHistory.ContainsKey(pid))
                    _infoCpuHistory[pid].Clear();
                if (_infoMemoryHistory.ContainsKey(pid))
                    _infoMemoryHistory[pid].Clear();
            }
        }

        private void ClearDebugSampleData(string processName)
        {
            if (!_processNameToPids.ContainsKey(processName))
                return;
            foreach (var pid in _processNameToPids[processName])
            {
                if (_debugCpuHistory.ContainsKey(pid))
                    _debugCpuHistory[pid].Clear();
                if (_debugMemoryHistory.ContainsKey(pid))
                    _debugMemoryHistory[pid].Clear();
            }
        }

        private void LogSystemMedianCpuIfDue()
        {
            DateTime now = DateTime.UtcNow;
            // Runs under _lock from Sample. Once ten minutes have passed since the last line, or
            // since construction, it logs the median from PriorityManager and starts a new period.
            if ((now - _lastSystemMedianCpuLogTime).TotalMilliseconds >= SystemMedianCpuLogTimeoutMs)
            {
                Logger.Log.Debug($"[ResourceObserver][Debug] System Median CPU: {CalbeFen.PlayerPriority.PriorityManager.Instance.GetCPUMedian():0.0}%");
                _lastSystemMedianCpuLogTime = now;
            }
        }

        private void CheckAndAddMissingProcesses()
        {
            lock (_lock)
            {
                // Found names are collected and removed after the loop, because the set cannot
                // change while it is being enumerated. A name whose processes all exit later is
                // not added back to the set.
                List<string> resolvedProcessNames = new List<string>();
                foreach (var processName in _missingProcessNames)
                {
                    var matchedProcesses = Process.GetProcessesByName(processName);
                    if (matchedProcesses.Length > 0)
                    {
                        foreach (var proc in matchedProcesses)
                        {
                            int pid = proc.Id;
                            // A PID already tracked, for example one added through MonitorProcess,
                            // keeps its existing data.
                            if (_pidToName.ContainsKey(pid))
                            {
                                continue;
                            }
                            // The key exists because Init created it for the name before adding
                            // the name to the missing set.
                            _processNameToPids[processName].Add(pid);
                            _pidToName[pid] = processName;
                            _infoCpuHistory[pid] = new List<double>();
                            _infoMemoryHistory[pid] = new List<long>();
                            _debugCpuHistory[pid] = new List<double>();
                            _debugMemoryHistory[pid] = new List<long>();
                            _infoStats[pid] = new ResourceUsageStats();
                            _debugStats[pid] = new ResourceUsageStats();
                            _lastTotalProcessorTime[pid] = TimeSpan.Zero;
                            _lastSampleTime[pid] = DateTime.UtcNow;
                        }
                        resolvedProcessNames.Add(processName);
                    }
                }
                foreach (var name in resolvedProcessNames)
                {
                    _missingProcessNames.Remove(name);
                }
            }
        }

        private void SampleLoop()
        {
            // Each pass samples, then rechecks missing names if at least 10 s have passed since
            // the last recheck, then sleeps. Because the recheck only runs after a sample, the
            // actual gap can exceed 10 s.
            while (_running && SampleRateInSeconds > 0)
            {
                try
                {
                    Sample(null);
                    if ((DateTime.UtcNow - _lastMissingCheckTime).TotalMilliseconds >= MissingProcessCheckIntervalMs)
                    {
                        CheckAndAddMissingProcesses();
                        _lastMissingCheckTime = DateTime.UtcNow;
                    }
                }
                catch (Exception ex)
                {
                    DateTime now = DateTime.UtcNow;
                    // Loop errors are logged at most once every 30 minutes. Others in that window
                    // are dropped, but the loop keeps running.
                    if ((now - _lastSampleLoopErrorLogTime).TotalMilliseconds >= SampleLoopErrorLogThrottleMs)
                    {
                        Logger.Log.Error($"[ResourceObserver] Exception in SampleLoop: {ex}");
                        _lastSampleLoopErrorLogTime = now;
                    }
                }
                // The sleep uses the rate read at this moment, so a change to SampleRateInSeconds
                // applies from the next wait.
                Thread.Sleep(SampleRateInSeconds * 1000);
            }
        }

        /*GetStats() - returns the last collected stats for the given process ID, if available.
        The stats include max and average CPU usage, max and average memory usage, and the timestamps of the maxima.
        The stats are derived from the most recent samples. */
        public ResourceUsageStats GetStats(int processId)
        {
            // Returns the live info stats object for the PID, which sampling keeps changing in
            // place. It returns null once the PID has exited or if it was never tracked.
            lock (_lock)
            {
                if (_infoStats.TryGetValue(processId, out var stats))
                    return stats;
                return null;
            }
        }

        /*GetTimeouts() - gets the timeouts for a process by name.
        Returns a ProcessTimeouts instance if the process name is found in the _timeouts dictionary;
        otherwise, returns null.*/
        public ProcessTimeouts GetTimeouts(string processName)
        {
            lock (_lock)
            {
                if (_timeouts.TryGetValue(processName, out var t))
                    return t;
                return null;
            }
        }

        // Add a process to monitor by PID at runtime
        public bool MonitorProcess(int pid, ProcessTimeouts timeouts)
        {
            lock (_lock)
            {
                // A PID already tracked, whether from Init or an earlier call, is rejected rather
                // than reset.
                if (_pidToName.ContainsKey(pid))
                    return false;

                Process proc;
                // Returns false when the PID cannot be opened or has exited. Otherwise the PID is
                // registered at once, without waiting for the missing-name recheck.
                try
                {
                    proc = Process.GetProcessById(pid);
                    if (proc.HasExited)
                        return false;
                }
                catch
                {
                    return false;
                }

                // Use a prefixed process name for target process monitoring
                string processName = "TargetProcess_" + proc.ProcessName;

                // Timeouts that are passed in replace any stored for the name. With null, existing
                // timeouts are kept, or if there are none, defaults of one hour for info and ten
                // minutes for debug are used.
                if (!_timeouts.ContainsKey(processName) || timeouts != null)
                {
                    _timeouts[processName] = timeouts ?? new ProcessTimeouts { InfoTimeoutMs = 3600000, DebugTimeoutMs = SystemMedianCpuLogTimeoutMs };
                }

                // The log timers are set only for a new name, so a second PID under the same name
                // joins the current period.
                if (!_processNameToPids.ContainsKey(processName))
                {
                    _processNameToPids[processName] = new List<int>();
                    _lastInfoLogTime[processName] = DateTime.UtcNow;
                    _lastDebugLogTime[processName] = DateTime.UtcNow;
                    _lastCpuThresholdLogTime[processName] = DateTime.MinValue;
                    _lastMemoryThresholdLogTime[processName] = DateTime.MinValue;
                }

                _processNameToPids[processName].Add(pid);
                _pidToName[pid] = processName;
                _infoCpuHistory[pid] = new List<double>();
                _infoMemoryHistory[pid] = new List<long>();
                _debugCpuHistory[pid] = new List<double>();
                _debugMemoryHistory[pid] = new List<long>();
                _infoStats[pid] = new ResourceUsageStats();
                _debugStats[pid] = new ResourceUsageStats();
                _lastTotalProcessorTime[pid] = TimeSpan.Zero;
                _lastSampleTime[pid] = DateTime.UtcNow;
                // Caching the Process already opened here lets the first sample reuse it.
                _processCache[pid] = proc;

                return true;
            }
        }

        public void Dispose()
        {
            // Clears _running, then waits for the worker to finish its current pass and sleep,
            // which can take up to SampleRateInSeconds, before disposing the cached Process
            // objects. A second call returns at once.
            if (_disposed) return;

            // Stop the sampling loop thread before cleaning up resources.
            // This prevents the sampling thread from accessing
            // processes that are being disposed in the Dispose method
            _running = false;
            if (_workerThread != null && _workerThread.IsAlive)
                _workerThread.Join();

            foreach (var proc in _processCache.Values)
            {
                proc.Dispose();
            }
            _disposed = true;
        }
    }
}
