/*
 * Subscribes to UI Automation events under one root element and feeds them into a shared event
 * queue. Attach registers a layout-invalidated handler over the whole subtree, which puts a
 * UiChangeEvent on the queue for each event, and a structure-change handler over the descendants,
 * which counts them. Detach removes both handlers and clears the root. Both handlers receive the
 * same queue that was passed to the constructor.
 */
using System.Runtime.CompilerServices;
using UIAutomationClient;
using CalbeFen;

namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class UiEventHandlers
    {
        /// <summary>
        /// Used both when adding and when removing the handler, because the two calls must name the
        /// same event id.
        /// </summary>
        private const int LayoutInvalidatedEventId = 20008;

        private IUIAutomationElement _root;
        private readonly IUIAutomation _automation;
        private readonly UiEventHandler _eventHandler;
        private readonly UiStructureChangeEventsCounter _eventsCounter;

        public UiEventHandlers(HoneybeeEventQueue<UiChangeEvent> eventQueue)
        {
            _automation = AutomationUtil.GetAutomation();
            _eventHandler = new UiEventHandler(eventQueue);
            _eventsCounter = new UiStructureChangeEventsCounter(eventQueue);
        }
        
        public long StructureEventsAmount => _eventsCounter.Amount;

        public void Attach(IUIAutomationElement root)
        {
            // Kept so that Detach can unregister both handlers from the same element they were
            // added to.
            _root = root;
            _automation.AddAutomationEventHandler(
                LayoutInvalidatedEventId,
                _root,
                TreeScope.TreeScope_Subtree,
                null,
                _eventHandler
            );
            _automation.AddStructureChangedEventHandler(
                _root,
                TreeScope.TreeScope_Descendants,
                null,
                _eventsCounter
            );
        }

        public void Detach()
        {
            // If Detach runs before any Attach, or runs a second time, it returns without calling
            // the automation object.
            if (_root == null)
                return;
            _automation.RemoveAutomationEventHandler(
                LayoutInvalidatedEventId,
                _root,
                _eventHandler
            );
            _automation.RemoveStructureChangedEventHandler(_root, _eventsCounter);
            _root = null;
        }

        public void ResetStructureChangesAmount()
        {
            _eventsCounter.Reset();
        }
    }

    internal class UiEventHandler : IUIAutomationEventHandler
    { 
        private readonly HoneybeeEventQueue<UiChangeEvent> _eventQueue;
        public UiEventHandler(HoneybeeEventQueue<UiChangeEvent> eventQueue)
        {
            _eventQueue = eventQueue;
        }
        public void HandleAutomationEvent(IUIAutomationElement sender, int eventId)
        {
            // The sender and event id are dropped, so each queued event only signals that
            // something changed.
            _eventQueue.Put(new UiChangeEvent());
        }
    }
}
