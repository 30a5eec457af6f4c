/*
 * Hook notifications are queued in two stages and then run on background tasks. EventProducerAsync
 * takes raw window-hook and mouse-hook notifications from any thread into one BlockingCollection,
 * and its single task turns each into a WinHookEvent or MouseHookEvent. It passes that event to
 * the EventProducerConsumer<T> singleton for the event's type. That singleton drops an event that
 * repeats the last queued one while items are still waiting, and its own task runs each event's
 * Action. Consumption starts only when Process is called, and events added before that call wait
 * in the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Tasks;

using CalbeFen.Contract;
using CalbeFen.Observer;
using CalbeFen.WindowsAPI.Enum;

namespace CalbeFen.ProducerConsumer.V1
{
    /// <summary>
    /// The type parameter is the derived event type itself, so Action receives the concrete
    /// MouseHookEvent or WinHookEvent rather than the base class.
    /// </summary>
    public class Event<T> : IEquatable<Event<T>>
    {
        public string UUID { get; set; } = null;
        /// <summary>
        /// The consumer task calls this for every event without a null check. If it throws, the
        /// exception ends the current foreach, is logged, and that event is not retried.
        /// </summary>
        public Action<T> Action { get; set; }
        public IntPtr WinHandle { get; set; }
        public EventType EventType { get; set; }
        public SubNotificationType SubNotificationType { get; set; }
        public int TimeOfEvent { get; set; }
        public string Caller { get; set; }
        public int ProcessId { get; set; }
        public string ProcessName { get; set; }
        public string ClassName { get; set; }
        public IntPtr CurrentForegroundHandle { get; set; }
        public bool IsNWInForeground { get; set; }
        public string PInstallPath { get; set; }
        public string ForegroundWindowClass { get; set; }
        public int ExplorerProcessId { get; set; }
        public IntPtr DesktopShellHandle { get; set; }
        public WindowBounds bounds { get; set; }

        /// <summary>
        /// Only time, handle and event type count toward equality. Two events for the same window
        /// and type at different TimeOfEvent values are therefore unequal.
        /// </summary>
        public bool Equals(Event<T> other)
        {
            return other.TimeOfEvent == TimeOfEvent && other.WinHandle == WinHandle && other.EventType == EventType;
        }

        public override string ToString()
        {
            return string.Format("caller {0} handle {1} eventType {2} timeofevent {3}", Caller, WinHandle, EventType, TimeOfEvent);
        }
    }

    /// <summary>
    /// Each closed type has its own static instance, queue, task and _lastEvent. The WinHookEvent
    /// and MouseHookEvent streams never share state.
    /// </summary>
    public sealed class EventProducerConsumer<T> : IDisposable where T : Event<T>
    {
        /// <summary>
        /// The collection is unbounded and backed by a FIFO queue, so Add never waits for capacity
        /// and events are consumed in arrival order.
        /// </summary>
        private readonly BlockingCollection<T> _events = new BlockingCollection<T>();
        private static readonly EventProducerConsumer<T> _instance;
        private Task _eventTask = null;
        /// <summary>
        /// Holds the last event Add accepted, as the reference for duplicate suppression. The
        /// consumer clears it only when no action callback was given.
        /// </summary>
        private Event<T> _lastEvent = null;

        /// <summary>
        /// The CLR runs a static constructor once per closed generic type, so each instance is
        /// built exactly once.
        /// </summary>
        static EventProducerConsumer()
        {
            _instance = new EventProducerConsumer<T>();
        }

        private EventProducerConsumer()
        {
        }

        public static EventProducerConsumer<T> Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Returns true only when the event is enqueued. For example, with one event for handle
        /// 0x10 and type Foreground still waiting, a second 0x10/Foreground event returns false and
        /// is logged as cached. A failure during Add, such as on a disposed collection, is logged
        /// and returns false.
        /// </summary>
        public bool Add(T info, Func<T, bool> evaluate = null)
        {
            try
            {
                // Filtering applies only while items are waiting. On an empty queue any event is
                // accepted, even one identical to _lastEvent.
                if (_events.Count > 0)
                {
                    // Without a predicate, an event counts as a duplicate when it matches the
                    // cached event's handle and type. Its time is ignored here, unlike in Equals.
                    if (evaluate == null)
                    {
                        if (_lastEvent != null
                            && info.WinHandle == _lastEvent.WinHandle
                            && info.EventType == _lastEvent.EventType)
                        {
                            Logger.Log.DebugFormat("cached event {0} | received event {1}", _lastEvent.ToString(), info.ToString());
                            return false;
                        }
                    }
                    else
                    {
                        // When a predicate is supplied, it replaces the cached-event check, and a
                        // true result means the event is rejected.
                        if (evaluate(info))
                            return false;
                    }
                }

                _events.Add(info);
                _lastEvent = info;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log.Error(ex);
                return false;
            }
        }

        public void Dispose()
        {
            _events.Dispose();
        }

        /// <summary>
        /// Only the first call starts the task and captures its action. Later calls, even with a
        /// different action, do nothing.
        /// </summary>
        public void Process(Action<T> action = null)
        {
            if (_eventTask == null)
            {
                ThreadCreationObserver.Instance.Increment(ThreadType.SystemEvent);

                _eventTask = Task.Run(() =>
                {
                    // The outer loop resumes consuming after an exception. It ends only once the
                    // collection is marked complete and empty, and GetConsumingEnumerable blocks
                    // while the queue is empty.
                    while (!_events.IsCompleted)
                    {
                        try
                        {
                            foreach (T e in _events.GetConsumingEnumerable())
                            {
                                if (action != null)
                                {
                                    action(e);
                                }
                                else
                                {
                                    // Once the cached event itself is consumed, the cache is
                                    // cleared so the next event with the same handle and type is
                                    // accepted.
                                    if (_lastEvent != null && e.Equals(_lastEvent))
                                        _lastEvent = null;
                                }

                                e.Action(e);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Log.Error(e);
                        }
                    }

                    Logger.Log.Warn("blocking collection is unavailable. finishing processing!");
                });
            }
        }
    }

    /// <summary>
    /// Carries an already built MouseHookEvent, so the async stage forwards it without calling
    /// CreateEvent.
    /// </summary>
    public sealed class MouseEventSource : IEventSource
    {
        public readonly MouseHookEvent Event;
        public MouseEventSource(MouseHookEvent @event)
        {
            this.Event = @event;
        }
    }

    /// <summary>
    /// Holds raw hook arguments until the background task converts them. subNotificationType
    /// selects the conversion branch.
    /// </summary>
    public sealed class EventSource : IEventSource
    {
        public uint winEventType;
        public IntPtr hwnd;
        public EventType eventType;
        public string caller;
        public SubNotificationType subNotificationType;
    }
    
    /// <summary>
    /// Task should be executed using Task.ContinueWith
    /// task.Wait() hangs some apps
    /// </summary>
    public sealed class EventProducerAsync : IDisposable
    {
        public static readonly EventProducerAsync Instance = new EventProducerAsync();

        /// <summary>
        /// Both kinds of IEventSource share this one FIFO queue, so wrapped mouse events and raw
        /// notifications keep their relative order.
        /// </summary>
        private readonly BlockingCollection<IEventSource> _events = new BlockingCollection<IEventSource>();
        private Task _eventsTask = null;

        private EventProducerAsync()
        {
        }

        public static void AddWinHookEvent(uint winEventType, IntPtr hWnd, EventType eventType, string caller)
        {
            Instance.AddEvent(winEventType, hWnd, eventType, caller, SubNotificationType.WinHookEvent);
        }

        public static void AddMouseHookEvent(uint winEventType, IntPtr hWnd, EventType eventType, string caller)
        {
            Instance.AddEvent(winEventType, hWnd, eventType, caller, SubNotificationType.MouseHookEvent);
        }
        
        /// <summary>
        /// Skips AddEvent and subNotificationType, because the event object already exists.
        /// </summary>
        public static void AddMouseHookEvent(MouseHookEvent source)
        {
            Instance._events.Add(new MouseEventSource(source));
        }

        private void AddEvent(uint winEventType, IntPtr hWnd, EventType eventType, string caller, SubNotificationType subNotificationType)
        {
            _events.Add(new EventSource()
            {
                winEventType = winEventType,
                hwnd = hWnd,
                eventType = eventType,
                caller = caller,
                subNotificationType = subNotificationType
            });
        }

        /// <summary>
        /// A null result from CreateEvent is dropped. The bool from Add is ignored, so suppressed
        /// duplicates vanish silently.
        /// </summary>
        private void PutWinHookEvent(EventSource source)
        {
            WinHookEvent @event = Helper.EventHelpers.CreateEvent<WinHookEvent>(source.winEventType, source.hwnd, source.eventType, source.caller, source.subNotificationType);

            if (@event != null)
                EventProducerConsumer<WinHookEvent>.Instance.Add(@event);
        }

        private void PutMouseHookEvent(EventSource source)
        {
            MouseHookEvent @event = Helper.EventHelpers.CreateEvent<MouseHookEvent>(source.winEventType, source.hwnd, source.eventType, source.caller, source.subNotificationType);
            
            if (@event != null)
                EventProducerConsumer<MouseHookEvent>.Instance.Add(@event);
        }

        private void PutMouseHookEvent(MouseEventSource mouseEventSource)
        {            
            EventProducerConsumer<MouseHookEvent>.Instance.Add(mouseEventSource.Event);
        }

        /// <summary>
        /// Starts one task only. It forwards events to the typed queues, whose own Process calls
        /// run the Actions.
        /// </summary>
        public void Process()
        {
            if (_eventsTask != null)
                return;

            ThreadCreationObserver.Instance.Increment(ThreadType.SystemEvent);

            _eventsTask = Task.Run(() =>
            {
                while (!_events.IsCompleted)
                {
                    try
                    {
                        foreach (var e in _events.GetConsumingEnumerable())
                        {
                            // Any IEventSource other than MouseEventSource is cast to EventSource.
                            // Another implementation would throw, be logged, and the loop would
                            // resume with the next item.
                            if (e is MouseEventSource)
                            {
                                PutMouseHookEvent((MouseEventSource)e);
                            }
                            else
                            {
                                var source = (EventSource)e;

                                switch (source.subNotificationType)
                                {
                                    case SubNotificationType.WinHookEvent:
                                        PutWinHookEvent(source);
                                        break;
                                    case SubNotificationType.MouseHookEvent:
                                        PutMouseHookEvent(source);
                                        break;
                                    default:
                                        // Any other subNotificationType value is logged and the
                                        // notification is discarded.
                                        Logger.Log.ErrorFormat("SubNotificationType.{0} cannot be processed", source.subNotificationType);
                                        break;
                                }

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.Log.Error("Unable process CreateEvent async queue.");
                        Logger.Log.Error(ex);
                    }
                }
            });
        }

        public void Dispose()
        {
            _events.Dispose();
        }
    }

    public class MouseHookEvent : Event<MouseHookEvent>
    {
        public int XPos { get; set; }
        public int YPos { get; set; }
        public int ProcessIdFromPoint { get; set; }
        public UserActions userAction { get; set; }
    }

    public class WinHookEvent : Event<WinHookEvent>
    {
    }
}
