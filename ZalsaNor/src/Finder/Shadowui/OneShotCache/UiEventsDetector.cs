/*
 * Turns UI Automation structure changes under one root element into two events that carry no data.
 * Handlers attached to the root feed a queue, and the queue's resolving and received events are
 * relayed as UiIsChanging and UiIsChanged. Start wires the relays and starts the queue before
 * attaching the handlers, and Dispose undoes these steps in reverse.
 */
using System;


namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class UiEventsDetector
    {
        private readonly UiEventHandlers _eventHandlers;

        private readonly UIAutomationClient.IUIAutomationElement _root;

        private readonly DebounceEventQueue<UiChangeEvent> _eventQueue =
            new DebounceEventQueue<UiChangeEvent>();

        /// <summary>
        /// The detector builds the queue and handlers, and the handlers feed structure events into
        /// the debounce queue.
        /// </summary>
        public UiEventsDetector(UIAutomationClient.IUIAutomationElement root)
        {
            _root = root;
            _eventHandlers = new UiEventHandlers(_eventQueue);
        }

        /// <summary>
        /// Counts additions only, until ResetStructureChangesAmount is called.
        /// </summary>
        public long StructureChangesAmount => _eventHandlers.StructureEventsAmount;

        private void OnEventReceivedHandler(object sender, UiChangeEvent e)
        {
            // The queued change event is dropped here, so listeners learn only that a change
            // happened and not what it was.
            UiIsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnResolvingEventHandler(object sender, UiChangeEvent e)
        {
            UiIsChanging?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler UiIsChanged;

        public event EventHandler UiIsChanging;

        public void ResetStructureChangesAmount()
        {
            _eventHandlers.ResetStructureChangesAmount();
        }

        public void Start()
        {
            // The relays are subscribed before the queue starts and the handlers attach, so an
            // event resolved right away is still passed on.
            _eventQueue.OnEventReceived += OnEventReceivedHandler;
            _eventQueue.OnResolvingEvent += OnResolvingEventHandler;
            _eventQueue.Start();
            _eventHandlers.Attach(_root);
        }

        public void Dispose()
        {
            // Handlers are detached before the queue shuts down, so they stop feeding events
            // before the queue stops accepting them.
            _eventHandlers.Detach();
            _eventQueue.Shutdown();
            _eventQueue.OnEventReceived -= OnEventReceivedHandler;
            _eventQueue.OnResolvingEvent -= OnResolvingEventHandler;
        }
    }
}
