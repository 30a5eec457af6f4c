/*
 * Counts system and input events by kind and periodically writes the counts to the log. Producers
 * call the static Increment from any thread. Each call bumps two parallel sets of counters: one
 * set is read and zeroed about hourly at Info level, the other about every ten minutes at Debug
 * level. A background thread created by Start wakes every ten seconds to check both intervals.
 * Counter updates, reads and resets all take one lock, and Dispose stops and joins the thread.
 */
using System;
using System.Threading;

namespace CalbeFen.Observer
{
    public class EventDataObserver : IDisposable
    {
        /// <summary>
        /// Lazy creates the single instance on first use in a thread-safe way. The last-log
        /// timestamps are set at that moment, so the first reports are measured from the first
        /// Increment or Start call, not from process start.
        /// </summary>
        private static readonly Lazy<EventDataObserver> _instance = new Lazy<EventDataObserver>(() => new EventDataObserver());
        public static EventDataObserver Instance => _instance.Value;

        // ---- Info level counters ---- //
        private long _powerModeChangedCountInfo = 0;
        private long _displaySettingsChangingCountInfo = 0;
        private long _displaySettingsChangedCountInfo = 0;
        private long _keyboardCountInfo = 0;
        private long _mouseCountInfo = 0;
        private long _foregroundChangedCountInfo = 0;
        private long _minimizeStartCountInfo = 0;
        private long _minimizeEndCountInfo = 0;
        private long _objectDestroyCountInfo = 0;
        private long _objectHideCountInfo = 0;
        private long _locationChangedCountInfo = 0;
        private long _windowTitleCountInfo = 0;
        private long _reorderCountInfo = 0;
        private long _focusChangedCountInfo = 0;
        private long _networkAvailabilityChangedCountInfo = 0;
        private long _totalEventCountInfo = 0;
        // ---------------------------------------------- //

        // ---- Debug level counters ---- //
        private long _powerModeChangedCountDebug = 0;
        private long _displaySettingsChangingCountDebug = 0;
        private long _displaySettingsChangedCountDebug = 0;
        private long _keyboardCountDebug = 0;
        private long _mouseCountDebug = 0;
        private long _foregroundChangedCountDebug = 0;
        private long _minimizeStartCountDebug = 0;
        private long _minimizeEndCountDebug = 0;
        private long _objectDestroyCountDebug = 0;
        private long _objectHideCountDebug = 0;
        private long _locationChangedCountDebug = 0;
        private long _windowTitleCountDebug = 0;
        private long _reorderCountDebug = 0;
        private long _focusChangedCountDebug = 0;
        private long _networkAvailabilityChangedCountDebug = 0;
        private long _totalEventCountDebug = 0;
        // ----------------------------------------------- //

        private readonly object _lock = new object();
        private Thread _workerThread;
        /// <summary>
        /// StartInstance sets this to true and Dispose sets it back to false. LogLoop checks it
        /// once per pass, so a stop takes effect only after the current ten-second sleep ends.
        /// </summary>
        private bool _running = false;
        private bool _disposed = false;
        /// <summary>
        /// Both timestamps are in UTC, so daylight-saving clock changes do not shorten or stretch
        /// the intervals.
        /// </summary>
        private DateTime _lastInfoLogTime = DateTime.UtcNow;
        private DateTime _lastDebugLogTime = DateTime.UtcNow;
        private const int InfoLogIntervalMs = 3600000; // 1 hour
        private const int DebugLogIntervalMs = 600000;   // 10 minutes

        private EventDataObserver()
        {
        }

        /// <summary>
        /// Increment the counters.
        /// </summary>
        public static void Increment(SystemEventType eventType)
        {
            // Routes to the singleton and creates it if needed. Counting happens even if Start was
            // never called or monitoring is disabled; only the periodic logging depends on Start.
            Instance.IncrementInstance(eventType);
        }

        private void IncrementInstance(SystemEventType eventType)
        {
            try
            {
                // The lock stops an increment from interleaving with LogInfo or LogDebug reading
                // and zeroing the same counters, so no count is lost between a report and its
                // reset.
                lock (_lock)
                {
                    // Each matched case bumps the Info and the Debug counter of the same kind, so
                    // both reports count the same events, each over its own window.
                    switch (eventType)
                    {
                        case SystemEventType.PowerModeChanged: _powerModeChangedCountInfo++; _powerModeChangedCountDebug++; break;
                        case SystemEventType.DisplaySettingsChanging: _displaySettingsChangingCountInfo++; _displaySettingsChangingCountDebug++; break;
                        case SystemEventType.DisplaySettingsChanged: _displaySettingsChangedCountInfo++; _displaySettingsChangedCountDebug++; break;
                        case SystemEventType.Keyboard: _keyboardCountInfo++; _keyboardCountDebug++; break;
                        case SystemEventType.Mouse: _mouseCountInfo++; _mouseCountDebug++; break;
                        case SystemEventType.ForegroundChanged: _foregroundChangedCountInfo++; _foregroundChangedCountDebug++; break;
                        case SystemEventType.MinimizeStart: _minimizeStartCountInfo++; _minimizeStartCountDebug++; break;
                        case SystemEventType.MinimizeEnd: _minimizeEndCountInfo++; _minimizeEndCountDebug++; break;
                        case SystemEventType.ObjectDestroy: _objectDestroyCountInfo++; _objectDestroyCountDebug++; break;
                        case SystemEventType.ObjectHide: _objectHideCountInfo++; _objectHideCountDebug++; break;
                        case SystemEventType.LocationChanged: _locationChangedCountInfo++; _locationChangedCountDebug++; break;
                        case SystemEventType.WindowTitle: _windowTitleCountInfo++; _windowTitleCountDebug++; break;
                        case SystemEventType.Reorder: _reorderCountInfo++; _reorderCountDebug++; break;
                        case SystemEventType.FocusChanged: _focusChangedCountInfo++; _focusChangedCountDebug++; break;
                        case SystemEventType.NetworkAvailabilityChanged: _networkAvailabilityChangedCountInfo++; _networkAvailabilityChangedCountDebug++; break;
                    }
                    // The totals rise on every call, matched or not, so TotalEvents can exceed the
                    // sum of the listed types.
                    _totalEventCountInfo++;
                    _totalEventCountDebug++;
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so a failed counter update never reaches the
                // code that raised the event.
                Logger.Log.Error($"[Impact][EventDataObserver] Exception in IncrementInstance: {e}");
            }
        }

        /// <summary>
        /// Start the background thread.
        /// </summary>
        public static void Start()
        {
            // When monitoring is disabled the thread is never created, so the counters keep
            // growing and are never logged or reset.
            if (!CommonUtil.DisableMonitoring)
            {
                Instance.StartInstance();
            }
        }

        private void StartInstance()
        {
            // Returns early while running, so repeated sequential Start calls do not create extra
            // threads.
            if (_running)
                return;
            _running = true;
            // IsBackground lets the process exit without waiting for this thread.
            _workerThread = new Thread(LogLoop)
            {
                IsBackground = true
            };
            _workerThread.Start();
        }

        private void LogLoop()
        {
            while (_running)
            {
                try
                {
                    DateTime now = DateTime.UtcNow;
                    
                    // The intervals are checked against elapsed time, not against a count of loop
                    // passes, so the ten-second sleep only limits how late a report can be. With
                    // the 600000 ms Debug interval, a report comes between 600 and about 610
                    // seconds after the previous one.
                    if ((now - _lastInfoLogTime).TotalMilliseconds >= InfoLogIntervalMs)
                    {
                        LogInfo(now);
                        // The timestamp is set to now after logging, so the next interval runs
                        // from this report even when it came a few seconds late.
                        _lastInfoLogTime = now;
                    }

                    if ((now - _lastDebugLogTime).TotalMilliseconds >= DebugLogIntervalMs)
                    {
                        LogDebug(now);
                        _lastDebugLogTime = now;
                    }
                }
                catch (Exception e)
                {
                    // An exception ends only the current pass; the loop sleeps and tries again.
                    Logger.Log.Error($"[Impact][EventDataObserver] Exception in EventDataObserver.LogLoop: {e}");
                }
                // This sleep is also the longest time Dispose may wait in Join.
                Thread.Sleep(10000);
            }
        }

        /// <summary>
        /// The string is built and the counts reset under one hold of the lock, so an increment
        /// lands either in this line or in the next; the line is written after the lock is left.
        /// </summary>
        private void LogInfo(DateTime now)
        {
            string logString;
            lock (_lock)
            {
                logString = GetLogString("[Impact][EventDataObserver]", true);
                ResetInfoCounts();
            }
            Logger.Log.Info(logString);
        }

        /// <summary>
        /// The Debug counterpart of LogInfo: it builds and resets under the lock in the same way,
        /// using the Debug counters and writing at Debug level.
        /// </summary>
        private void LogDebug(DateTime now)
        {
            string logString;
            lock (_lock)
            {
                logString = GetLogString("[Impact][EventDataObserver]", false);
                ResetDebugCounts();
            }
            Logger.Log.Debug(logString);
        }

        private string GetLogString(string prefix, bool isInfo)
        {
            // Taking the lock already held by LogInfo or LogDebug is allowed because C# lock is
            // reentrant for the same thread, so this method also works when called on its own.
            lock (_lock)
            {
                if (isInfo)
                {
                    // The fields appear in a fixed order with the total first, so successive log
                    // lines can be compared column by column.
                    return $"{prefix} TotalEvents: {_totalEventCountInfo}, " +
                           $"PowerModeChanged: {_powerModeChangedCountInfo}, " +
                           $"DisplaySettingsChanging: {_displaySettingsChangingCountInfo}, " +
                           $"DisplaySettingsChanged: {_displaySettingsChangedCountInfo}, " +
                           $"Keyboard: {_keyboardCountInfo}, " +
                           $"Mouse: {_mouseCountInfo}, " +
                           $"ForegroundChanged: {_foregroundChangedCountInfo}, " +
                           $"MinimizeStart: {_minimizeStartCountInfo}, " +
                           $"MinimizeEnd: {_minimizeEndCountInfo}, " +
                           $"ObjectDestroy: {_objectDestroyCountInfo}, " +
                           $"ObjectHide: {_objectHideCountInfo}, " +
                           $"LocationChanged: {_locationChangedCountInfo}, " +
                           $"WindowTitle: {_windowTitleCountInfo}, " +
                           $"Reorder: {_reorderCountInfo}, " +
                           $"FocusChanged: {_focusChangedCountInfo}, " +
                           $"NetworkAvailabilityChanged: {_networkAvailabilityChangedCountInfo}";
                }
                else
                {
                    return $"{prefix} TotalEvents: {_totalEventCountDebug}, " +
                           $"PowerModeChanged: {_powerModeChangedCountDebug}, " +
                           $"DisplaySettingsChanging: {_displaySettingsChangingCountDebug}, " +
                           $"DisplaySettingsChanged: {_displaySettingsChangedCountDebug}, " +
                           $"Keyboard: {_keyboardCountDebug}, " +
                           $"Mouse: {_mouseCountDebug}, " +
                           $"ForegroundChanged: {_foregroundChangedCountDebug}, " +
                           $"MinimizeStart: {_minimizeStartCountDebug}, " +
                           $"MinimizeEnd: {_minimizeEndCountDebug}, " +
                           $"ObjectDestroy: {_objectDestroyCountDebug}, " +
                           $"ObjectHide: {_objectHideCountDebug}, " +
                           $"LocationChanged: {_locationChangedCountDebug}, " +
                           $"WindowTitle: {_windowTitleCountDebug}, " +
                           $"Reorder: {_reorderCountDebug}, " +
                           $"FocusChanged: {_focusChangedCountDebug}, " +
                           $"NetworkAvailabilityChanged: {_networkAvailabilityChangedCountDebug}";
                }
            }
        }

        private void ResetInfoCounts()
        {
            // Zeroes only the Info set; the Debug set keeps counting until its own interval comes
            // due.
            lock (_lock)
            {
                _powerModeChangedCountInfo = 0;
                _displaySettingsChangingCountInfo = 0;
                _displaySettingsChangedCountInfo = 0;
                _keyboardCountInfo = 0;
                _mouseCountInfo = 0;
                _foregroundChangedCountInfo = 0;
                _minimizeStartCountInfo = 0;
                _minimizeEndCountInfo = 0;
                _objectDestroyCountInfo = 0;
                _objectHideCountInfo = 0;
                _locationChangedCountInfo = 0;
                _windowTitleCountInfo = 0;
                _reorderCountInfo = 0;
                _focusChangedCountInfo = 0;
                _networkAvailabilityChangedCountInfo = 0;
                _totalEventCountInfo = 0;
            }
        }

        private void ResetDebugCounts()
        {
            // Zeroes only the Debug set, leaving the hourly Info counts intact.
            lock (_lock)
            {
                _powerModeChangedCountDebug = 0;
                _displaySettingsChangingCountDebug = 0;
                _displaySettingsChangedCountDebug = 0;
                _keyboardCountDebug = 0;
                _mouseCountDebug = 0;
                _foregroundChangedCountDebug = 0;
                _minimizeStartCountDebug = 0;
                _minimizeEndCountDebug = 0;
                _objectDestroyCountDebug = 0;
                _objectHideCountDebug = 0;
                _locationChangedCountDebug = 0;
                _windowTitleCountDebug = 0;
                _reorderCountDebug = 0;
                _focusChangedCountDebug = 0;
                _networkAvailabilityChangedCountDebug = 0;
                _totalEventCountDebug = 0;
            }
        }

        /// <summary>
        /// Stops the logging thread and waits for it. The static instance survives, so later
        /// Increment calls still count, and because _running is false again a later Start would
        /// create a new thread.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _running = false;
                // Join blocks the caller until the thread wakes from its sleep and sees _running
                // false, which can take up to about ten seconds.
                if (_workerThread != null && _workerThread.IsAlive)
                    _workerThread.Join();
                _disposed = true;
            }
        }
    }
}
