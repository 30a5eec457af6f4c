/*
 * Watches UI automation events from the automation root on behalf of one window handle and decides
 * when changes are large enough to report. A counter rises while change events arrive. When a
 * change completes, the counter is cleared and the structure change total is compared with the
 * last known element count. Above 5 percent, the total is reset and OnUiChanged fires with the
 * handle.
 */
using System;
using System.Threading;
using CalbeFen;
using ZalsaNor.Finder.Shadowui.OneShotCache;

namespace ZalsaNor.Finder.Shadowui
{
    /// <summary>
    /// Thread safe class with ui changes events
    /// </summary>
    class CacheData
    {
        /// <summary>
        /// A percentage, compared with strict greater-than.
        /// </summary>
        private const double FractionThreshold = 5;
        private long _changesCount;
        private long _lastElementsAmount;
        private readonly IntPtr _windowHandle;

        private UiEventsDetector EventsDetector { get; set; }

        internal CacheData(IntPtr windowHandle)
        {
            _windowHandle = windowHandle;
            EventsDetector = new UiEventsDetector(AutomationUtil.GetAutomationRootElement());
            EventsDetector.UiIsChanged += (sender, args) =>
            {
                Interlocked.Exchange(ref _changesCount, 0);
                Resolve();
            };
            EventsDetector.UiIsChanging += (sender, args) => Interlocked.Increment(ref _changesCount);
            EventsDetector.Start();
        }

        private void Resolve()
        {
            var lastAmount = _lastElementsAmount;
            // A count of 0 is treated as 1, so any structure change then reads as at least 100
            // percent and is reported.
            if (lastAmount == 0) lastAmount = 1;
            var changesAmount = EventsDetector.StructureChangesAmount;
            // Example: with 200 elements last found, 11 changes give 5.5 percent and fire, while
            // 10 give exactly 5 percent and don't.
            if ((changesAmount * 100.0) / lastAmount > FractionThreshold)
            {
                CalbeFen.Logger.Log.DebugFormat("Detected {0} ui changes which vs total elements {1}. The fraction is greater than {2}%", changesAmount, _lastElementsAmount, FractionThreshold);
                EventsDetector.ResetStructureChangesAmount();
                OnUiChanged?.Invoke(this, _windowHandle);
            }
        }

        internal void Dispose()
        {
            EventsDetector.Dispose();
        }

        public bool IsBeingChanged()
        {
            // Positive between the first changing event and the next changed event.
            return Interlocked.Read(ref _changesCount) > 0;
        }

        public void UpdateLastElementsAmount(int amountOfElements)
        {
            Interlocked.Exchange(ref _lastElementsAmount, amountOfElements);
        }

        public event EventHandler<IntPtr> OnUiChanged;
    }
}
