/*
 * Tracks three things per process that owns a window: the last step number seen, a cache-status
 * flag and a burst counter of UI modifications. Window handles are turned into process ids on
 * every call, so windows of one process share state. Modification events are counted against the
 * process of the currently active window and read back for a given handle. A count is consumed
 * only once no event has arrived for 200 ms, after which the detector starts over. All this state
 * lives in static dictionaries shared by every caller.
 */
using System.Collections.Generic;
using System.Diagnostics;
using CalbeFen;
using CalbeFen.Helper;

namespace ZalsaNor.Finder.Helper
{
    public static class PageChangeHelper
    {
        static Dictionary<int, int> processIdToStepNumber = new Dictionary<int, int>();
        static Dictionary<int, SequenceEventsDetector> processIdToElementsCount = new Dictionary<int, SequenceEventsDetector>();
        static Dictionary<int, bool> processIdToCacheStatus = new Dictionary<int, bool>();
        private const int sequenceOfChangesTimeout = 200;

        /// <summary>
        /// Returns true on the first call for a process, or when the step differs from the one
        /// recorded; the new step is stored either way. Example: calls with steps 3, 3, 4 return
        /// true, false, true.
        /// </summary>
        public static bool IsNewStep(System.IntPtr windowHandle, int stepNumber)
        {
            int processId = ProcessUtil.GetProcessIdFromHandle(windowHandle);
            bool result = !processIdToStepNumber.TryGetValue(processId, out int currentStep) || currentStep != stepNumber;
            processIdToStepNumber[processId] = stepNumber;
            return result;
        }

        /// <summary>
        /// Creates the detector lazily, so readers and writers of a new process see a zero count
        /// instead of a missing entry.
        /// </summary>
        private static SequenceEventsDetector GetOrCreateDetector(int processId)
        {
            processIdToElementsCount.TryGetValue(processId, out var eventsDetector);
            if (null == eventsDetector)
            {
                eventsDetector = new SequenceEventsDetector(sequenceOfChangesTimeout);
                processIdToElementsCount[processId] = eventsDetector;
            }
            return eventsDetector;
        }

        /// <summary>
        /// Keyed by the active window's process, not by a handle passed in.
        /// </summary>
        public static void IncrementCountOfModifiedElements()
        {
            var activeWindow = AutomationUtil.GetActiveWindowHandle();
            int processId = ProcessUtil.GetProcessIdFromHandle(activeWindow);
            var eventsDetector = GetOrCreateDetector(processId);
            eventsDetector.Increment();
        }

        public static int GetCountOfModifiedElements(System.IntPtr windowHandle)
        {
            int processId = ProcessUtil.GetProcessIdFromHandle(windowHandle);
            var eventsDetector = GetOrCreateDetector(processId);
            // Returns the running count while events keep arriving; once the burst has been quiet
            // past the timeout, it resets and returns 0.
            return eventsDetector.AcquireEventsCount();
        }

        private static bool HasRecentChanges(System.IntPtr windowHandle)
        {
            int processId = ProcessUtil.GetProcessIdFromHandle(windowHandle);
            var eventsDetector = GetOrCreateDetector(processId);
            return eventsDetector.AcquireAnyEvents();
        }

        /// <summary>
        /// True only after a burst has settled (see AcquireAnyEvents), and each settled burst is
        /// reported once.
        /// </summary>
        public static bool IsUIChanged(System.IntPtr windowHandle)
        {
            return HasRecentChanges(windowHandle);
        }

        /// <summary>
        /// Zeroes every process's detector and marks the active window's process as cached.
        /// </summary>
        internal static void Clear()
        {
            foreach (var eventsDetector in processIdToElementsCount.Values) {
                eventsDetector.Reset();
            }

            SetCacheStatus(true);
        }

        static System.IntPtr previousWindowHandle;

        /// <summary>
        /// Method for checking change of window.
        /// </summary>
        public static bool isWndHandleChanged(System.IntPtr windowHandle)
        {
            // The field starts as IntPtr.Zero, so the first nonzero handle reports a change, while
            // a first call with IntPtr.Zero reports none.
            bool isChanged = previousWindowHandle != windowHandle;
            if (isChanged)
            {
                previousWindowHandle = windowHandle;
            }
            return isChanged;
        }

        public static void SetCacheStatus(bool status)
        {
            var activeWindow = AutomationUtil.GetActiveWindowHandle();
            int processId = ProcessUtil.GetProcessIdFromHandle(activeWindow);
            processIdToCacheStatus[processId] = status;
        }

        public static bool GetCacheStatus(System.IntPtr windowHandle)
        {
            int processId = ProcessUtil.GetProcessIdFromHandle(windowHandle);
            // A process that was never set reads as false.
            processIdToCacheStatus.TryGetValue(processId, out bool status);
            return status;
        }
    }

    /// <summary>
    /// Counts events in a burst and reports them only after no new event has arrived for the
    /// timeout in ms; one lock guards all state.
    /// </summary>
    class SequenceEventsDetector
    {
        private int _eventsCount;
        private readonly int _fulfillTimeout;
        private readonly Stopwatch _lastMomentOfAddEvent = new Stopwatch();
        private readonly object _lockMutation = new object();

        public SequenceEventsDetector(int fulfillTimeout)
        {
            _fulfillTimeout = fulfillTimeout;
        }

        public void Increment()
        {
            lock (_lockMutation) {
                _eventsCount++;
                // Restarting marks the time of the latest event, and the quiet period is measured
                // from here.
                _lastMomentOfAddEvent.Restart();
            }
        }

        public void Reset() 
        {
            lock (_lockMutation) {
                ResetImpl();
            }
        }

        /// <summary>
        /// Called only while the lock is held; stopping the stopwatch keeps IsFulfilled false until
        /// the next Increment.
        /// </summary>
        private void ResetImpl()
        {
            _eventsCount = 0;
            _lastMomentOfAddEvent.Reset();
        }

        /// <summary>
        /// Reads the count without consuming or resetting it.
        /// </summary>
        public int GetChangesCount()
        {
            lock (_lockMutation) {
                return _eventsCount;
            }
        }

        public int AcquireEventsCount()
        {
            lock (_lockMutation) {
                if (IsFulfilled()) {
                    ResetImpl();

                    return 0;
                }

                return _eventsCount;
            }
        }

        /// <summary>
        /// Example with a 200 ms timeout and events at 0, 50 and 100 ms: a call at 250 ms sees 150
        /// ms elapsed and returns false. A call at 320 ms sees 220 ms, returns true and resets, and
        /// a following call returns false.
        /// </summary>
        public bool AcquireAnyEvents()
        {
            lock (_lockMutation) {
                if (IsFulfilled()) {
                    var any = _eventsCount > 0;
                    ResetImpl();

                    return any;
                }

                return false;
            }
        }

        private bool IsFulfilled()
        {
            // A stopwatch that isn't running means no event since the last reset.
            return _lastMomentOfAddEvent.IsRunning && (_lastMomentOfAddEvent.ElapsedMilliseconds > _fulfillTimeout);
        }
    }
}
