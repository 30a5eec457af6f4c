using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using static CalbeFen.Logger;
using ZenroNex.Helpers;

namespace ZenroNex.PlayerPriority
{
    /// <summary>
    /// Polls total CPU use every second and lowers the target process to BelowNormal while the
    /// median load stays at or above the threshold.
    /// </summary>
    public class PriorityChanger
    {
        #region CONSTS
        /// <summary>
        /// Median CPU percent at or above which the target is set to BelowNormal.
        /// </summary>
        const int THRESHOLD_LEVEL = 92;
        const int COLLECT_TIMEOUT_SEC = 5;
        const int FIND_TARGET_PROCESS_TIMEOUT_MS = 500;
        const int MONITOR_TIMEOUT_MS = 1000;
        const int HISTORY_CAPACITY = 10;
        #endregion CONSTS

        #region VARIABLES
        private PerformanceCounter _cpuCounter;
        private DateTime _memCleanLastTime;

        readonly string _targetProcessName;
        Process _targetProcess;
        readonly LevelsHistory _levelsHistory = new LevelsHistory(HISTORY_CAPACITY);

        bool _isActive;
        Task _mainTask;
        #endregion VARIABLES

        public PriorityChanger(string processName)
        {
            _targetProcessName = processName;
            Log.Debug($"Initializing for '{_targetProcessName}' process");
        }

        public void Start()
        {
            Log.Debug("Starting...");

            // Only used for the log message: 10 / 2 + 1 = 6 samples, times one second, gives about
            // 6 seconds.
            int samplesForChange = HISTORY_CAPACITY / 2 + 1;
            int timeForChangePriorityEvery = (int)((MONITOR_TIMEOUT_MS / 1000.0f) * samplesForChange);
            Log.Debug($"Priority of '{_targetProcessName}' might be changing every ~{timeForChangePriorityEvery} seconds");

            _isActive = true;
            StartRecordHistory();
            _memCleanLastTime = DateTime.Now;

            _mainTask = Task.Run(() =>
            {
                while (_isActive)
                {
                    ObtainProcess();

                    // No change is made until ten samples are in, so the first change comes about
                    // ten seconds after start.
                    if (_levelsHistory.IsFull && _isActive)
                        ChangePriorityIfRequired();

                    CollectSmallObjectHeap();

                    if (_isActive)
                        System.Threading.Thread.Sleep(MONITOR_TIMEOUT_MS);
                }

                Log.Debug("Stopped");
            });
        }

        public void Stop()
        {
            Log.Debug("Stopping...");

            // The flag is a plain field; the loops only see the change on their next pass.
            _isActive = false;
            // Throws if Start was never called, because _mainTask is still null.
            _mainTask.Wait();
            _levelsHistory.Clear();
        }

        void StartRecordHistory()
        {
            // The first NextValue of a performance counter returns 0, so the first sample is
            // always 0.
            _cpuCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true);

            Task.Run(() =>
            {
                while (_isActive)
                {
                    float currentLevel = _cpuCounter.NextValue();

                    _levelsHistory.Add(currentLevel);

                    System.Threading.Thread.Sleep(MONITOR_TIMEOUT_MS);
                }
            });
        }

        void ObtainProcess()
        {
            // Keeps the cached process until it exits, so the search only runs after the process
            // dies.
            if (ProcessIsAlive(_targetProcess) || !_isActive)
                return;

            string processFindName = _targetProcessName.ToLower();

            Log.Debug($"Finding process '{processFindName}'");

            _targetProcess = null;
            // Blocks the main loop until the process appears or Stop is called, polling every 500
            // ms.
            while (!ProcessIsAlive(_targetProcess))
            {
                _targetProcess = FindTargetProcess(processFindName);

                if (!ProcessIsAlive(_targetProcess))
                    System.Threading.Thread.Sleep(FIND_TARGET_PROCESS_TIMEOUT_MS);

                if (!_isActive)
                    return;
            }

            Log.Debug($"Process '{_targetProcess.ProcessName}' is found");
        }

        bool ProcessIsAlive(Process process)
        {
            return process != null && !process.HasExited;
        }

        Process FindTargetProcess(string match)
        {
            List<int> procList = ProcessHelper.GetProcessByNameForCurrentUser(match);

            if (procList.Count == 0) return null;
            // When several processes match, only the first one found is used.
            try
            {
                return Process.GetProcessById(procList[0]);
            }
            catch (ArgumentException)
            {
                // It has exited since the listing; the search goes on.
                return null;
            }
        }

        void CollectSmallObjectHeap()
        {
            if ((DateTime.Now - _memCleanLastTime).TotalSeconds > COLLECT_TIMEOUT_SEC)
            {
                _memCleanLastTime = DateTime.Now;
                GC.Collect();
            }
        }

        void ChangePriorityIfRequired()
        {
            float medianLevel = _levelsHistory.Median;
            ProcessPriorityClass priority = GetPriorityClass((int)medianLevel);

            try
            {
                if (_targetProcess.PriorityClass != priority)
                {
                    _targetProcess.PriorityClass = priority;
                    Log.Debug($"Priority of {_targetProcess.ProcessName} is changed to {priority}, median level: {(int)medianLevel}%");
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
            {
                // The process has exited or denies access; the next pass looks for it again.
                Log.Debug($"Priority of '{_targetProcessName}' is not changed: {ex.Message}");
            }
        }

        ProcessPriorityClass GetPriorityClass(int level)
        {
            return level < THRESHOLD_LEVEL ? ProcessPriorityClass.Normal : ProcessPriorityClass.BelowNormal;
        }
    }
}
