/*
 * Runs one background consumer over a blocking queue. Put adds events from any thread, and Start
 * launches a task that takes them in order and hands each to the consumer delegate, or raises
 * OnEventReceived when no delegate was given. Shutdown marks the queue complete, so the loop ends
 * once the remaining events are drained. Subclasses override Resolve to change how each event is
 * handled.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace ZalsaNor.Finder.Shadowui.OneShotCache
{
    public class HoneybeeEventQueue<T>
    {
        protected readonly BlockingCollection<T> Events = new BlockingCollection<T>();

        protected Action<T> Consumer;

        protected HoneybeeEventQueue()
        {
        }

        public HoneybeeEventQueue(Action<T> consumer) : this()
        {
            Consumer = consumer;
        }

        protected virtual void Run()
        {
            CalbeFen.Logger.Log.Debug($"EventQueue [{typeof(T).Name}] is started");
            // When Resolve throws, the foreach ends. This outer loop then opens a new consuming
            // enumeration unless adding is complete and the queue is empty.
            while (!Events.IsCompleted)
            {
                try
                {
                    foreach (var @event in Events.GetConsumingEnumerable())
                    {
                        Resolve(@event);
                    }
                }
                catch (Exception ex)
                {
                    // The failed event is dropped and the loop goes on with the next one.
                    CalbeFen.Logger.Log.Error($"Can't process events queue: ", ex);
                }
            }
            CalbeFen.Logger.Log.Debug($"EventQueue [{typeof(T).Name}] is completed");
        }

        protected virtual void Resolve(T @event)
        {
            if (Consumer == null)
            {
                OnEventReceived?.Invoke(this, @event);
                return;
            }

            Consumer(@event);
        }

        public void Start()
        {
            Task.Run(Run);
        }

        public void Shutdown()
        {
            Events.CompleteAdding();
        }

        public void Put(T eventObject)
        {
            // BlockingCollection.Add throws once Shutdown has called CompleteAdding.
            Events.Add(eventObject);
        }

        public virtual event EventHandler<T> OnEventReceived;
    }
}
