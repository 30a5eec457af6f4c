/*
 * Reports an event only after the queue has stayed empty through a fixed pause, so a burst of
 * events yields one notification.
 */
using System;
using System.Threading;


namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class DebounceEventQueue<T> : HoneybeeEventQueue<T>
    {
        private const int Timeout = 1500; // milliseconds

        protected override void Resolve(T @event)
        {
            OnResolvingEvent?.Invoke(this, @event);
            if (Events.Count == 0)
            {
                // Example with events put at 0 and 800 ms: the first finds one waiting after its
                // pause and is dropped, and only the second is reported.
                Thread.Sleep(Timeout);
                if (Events.Count == 0)
                {
                    OnEventReceived?.Invoke(this, @event);
                }
            }
        }
        
        public override event EventHandler<T> OnEventReceived;

        public event EventHandler<T> OnResolvingEvent;
    }
}
