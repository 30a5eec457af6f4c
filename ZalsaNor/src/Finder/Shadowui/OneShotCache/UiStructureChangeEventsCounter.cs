/*
 * Listens for UI Automation structure changes. For each child-added or bulk-added change it bumps
 * a counter and puts a marker event on the shared queue; it ignores other change kinds. Amount and
 * Reset read and clear the counter with Interlocked, so they can run alongside event callbacks.
 */
using System;
using System.Threading;
using UIAutomationClient;

namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class UiStructureChangeEventsCounter : IUIAutomationStructureChangedEventHandler
    {
        private long _eventsAmount;

        private readonly HoneybeeEventQueue<UiChangeEvent> _eventQueue;

        public UiStructureChangeEventsCounter(HoneybeeEventQueue<UiChangeEvent> eventQueue)
        {
            _eventQueue = eventQueue;
        }

        public long Amount => Interlocked.Read(ref _eventsAmount);

        public void Reset()
        {
            Interlocked.Exchange(ref _eventsAmount, 0);
        }

        public void HandleStructureChangedEvent(IUIAutomationElement element, StructureChangeType changeType, Array runtimeId)
        {
            switch (changeType)
            {
                case StructureChangeType.StructureChangeType_ChildAdded:
                case StructureChangeType.StructureChangeType_ChildrenBulkAdded:
                    Interlocked.Increment(ref _eventsAmount);
                    _eventQueue.Put(new UiChangeEvent());
                    break;
            }
        }
    }
}
