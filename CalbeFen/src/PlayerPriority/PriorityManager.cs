/*
 * Lowers the priority of registered threads while CPU load is high and restores it when load
 * drops. Start creates a CPU utilization counter and launches two tasks. One task samples the
 * counter every second into a ten-entry history. The other, once the history reports it is full,
 * compares the median with 92% and applies Normal or BelowNormal to every live attached thread;
 * the same loop forces a garbage collection about every six seconds. Threads join and leave
 * through Attach and Detach.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using CalriFen.PlayerPriority;

namespace CalbeFen.PlayerPriority
{
    public class PriorityManager
    {
        /// <summary>
        /// Medians at or above this percentage switch attached threads to BelowNormal.
        /// </summary>
        private const int THRESHOLD_LEVEL = 92;
        private const int COLLECT_TIMEOUT_SEC = 5;
        private const int MONITOR_TIMEOUT_MS = 1000;
        private const int HISTORY_CAPACITY = 10;
        private readonly LevelsHistory _levelsHistory = new LevelsHistory(HISTORY_CAPACITY);
        private PerformanceCounter _cpuCounter;
        private DateTime _memCleanLastTime;
        private bool _isActive;
        private Task _mainTask;
        /// <summary>
        /// The last priority applied; Attach copies it onto each new thread so it matches the
        /// threads already attached.
        /// </summary>
        private ThreadPriority _currentPriority = ThreadPriority.Normal;

        private readonly List<Thread> _attachedThreads = new List<Thread>();
        private readonly object _lockAttach = new object();

        private static readonly PriorityManager _instance = new PriorityManager();

        public static PriorityManager Instance => _instance;

        private PriorityManager()
        {
        }

        public void Start()
        {
            Logger.Log.Debug("Initializing for high CPU consuming threads");
            Logger.Log.Debug($"Starting...");
            int  timeout = 6;
            Logger.Log.Debug($"CPU consumption is checking for every last ~{timeout} seconds");
            _isActive = true;
            // If the counter cannot be created the manager stays inactive, so Attach and Detach
            // are ignored and priorities never change.
            if (!StartRecordHistory())
            {
                _isActive = false;
                Logger.Log.Debug("Stopped due to system counter unavailability");
                return;
            }

            _memCleanLastTime = DateTime.Now;
            _mainTask = Task.Run(() =>
            {
                while (_isActive)
                {
                    // Nothing is decided until the history is full, which, at one sample per
                    // second, takes about ten seconds after Start.
                    if (_levelsHistory.IsFull && _isActive)
                        ChangePriorityIfRequired();
                    CollectSmallObjectHeap();
                    if (_isActive)
                        Thread.Sleep(MONITOR_TIMEOUT_MS);
                }

                Logger.Log.Debug("Stopped");
            });
        }

        public void Stop()
        {
            Logger.Log.Debug("Stopping...");
            _isActive = false;
            // Waits only for the decision loop, and only if that loop is Running at this moment;
            // the sampling task ends on its own after its next sleep sees _isActive false.
            if (_mainTask?.Status == TaskStatus.Running)
                _mainTask.Wait();
            _levelsHistory.Clear();
        }

        public void Attach(Thread thread)
        {
            // A thread attached while the manager is inactive is not recorded, so it keeps its own
            // priority even after a later Start.
            if (!_isActive)
            {
                return;
            }

            lock (_lockAttach)
            {
                _attachedThreads.Add(thread);
                Logger.Log.Debug($"Thread[{thread.ManagedThreadId}] is attached");
                if (thread.Priority != _currentPriority)
                {
                    Logger.Log.Debug(
                        $"New attached thread[{thread.ManagedThreadId}] priority is changed to {_currentPriority}");
                    thread.Priority = _currentPriority;
                }
            }
        }

        public void Detach(Thread thread)
        {
            if (!_isActive)
            {
                return;
            }

            lock (_lockAttach)
            {
                // List.Remove drops only the first matching entry, so a thread attached twice
                // needs two Detach calls.
                _attachedThreads.Remove(thread);
                Logger.Log.Debug($"Thread[{thread.ManagedThreadId}] is detached");
            }
        }

        private bool StartRecordHistory()
        {
            try
            {
                // The final argument opens the counter read-only.
                _cpuCounter = new PerformanceCounter("Processor Information", "% Processor Utility", "_Total", true);
            }
            catch (Exception e)
            {
                Logger.Log.Debug("Cannot initialize system counter \"Processor Information\"->\"% Processor Utility\"->\"_Total\": " + e.Message +
                                 ". \nSwitch to idle state without tracking CPU activity.");
                return false;
            }

            Task.Run(() =>
            {
                while (_isActive)
                {
                    float value = _cpuCounter.NextValue();
                    _levelsHistory.Add(value);
                    Thread.Sleep(MONITOR_TIMEOUT_MS);
                }
            });
            return true;
        }

        //CLR GC in reality collects SOH when it's the most beneficial. What we do here disables this mechanism.
        private void CollectSmallObjectHeap()
        {
            // With the one-second loop sleep and a strict greater-than test, the check passes on
            // the first pass after more than five seconds, so a collection runs about every six
            // seconds.
            if ((DateTime.Now - _memCleanLastTime).TotalSeconds > COLLECT_TIMEOUT_SEC)
            {
                _memCleanLastTime = DateTime.Now;
                GC.Collect();
            }
        }

        private void ChangePriorityIfRequired()
        {
            float median = _levelsHistory.Median;
            ThreadPriority newPriority = GetPriorityClass((int)median);
            if (newPriority == _currentPriority)
            {
                return;
            }

            _currentPriority = newPriority;
            Logger.Log.Debug($"Priority is changed to {_currentPriority}, median level: {(int)median}%");

            lock (_lockAttach)
            {
                if (_attachedThreads.Count == 0)
                {
                    return;
                }

                Logger.Log.Debug($"Changing priority of {_attachedThreads.Count} thread(s) to {_currentPriority}");
                foreach (var attachedThread in _attachedThreads)
                {
                    // Dead threads stay in the list and are skipped, because setting Priority on a
                    // thread that has finished throws.
                    if (!attachedThread.IsAlive)
                    {
                        continue;
                    }

                    Logger.Log.Debug(
                        $"Changing priority of Thread[{attachedThread.ManagedThreadId}] to {_currentPriority}");
                    attachedThread.Priority = _currentPriority;
                }
            }
        }

        private ThreadPriority GetPriorityClass(int level)
        {
            // The median is truncated before this comparison: 91.9 becomes 91 and gives Normal,
            // while 92.3 becomes 92 and gives BelowNormal.
            if (level < THRESHOLD_LEVEL)
                return ThreadPriority.Normal;
            return ThreadPriority.BelowNormal;
        }

        public float GetCPUMedian()
        {
            return _levelsHistory.Median;
        }
    }
}
