using System;
using System.IO;
using System.Threading;
using CalbeFen;
using CalbeFen.Contract.RequestData;
using CalbeFen.EventHandlers;
using CalbeFen.Helper;
using CalbeFen.LoggerUtil;
using CalbeFen.Observer;
using CalbeFen.ProducerConsumer.V1;

namespace CallerExample
{
    /// <summary>
    /// Does what the library's caller does first: initialises the logger (App.config wires
    /// TaldabexLogAppender, so each log event is printed as a JSON line), reads the org config,
    /// turns on the resource observer for the process of a window and tracks the user actions on
    /// that window, whose events are printed as JSON lines too. A refused or unreachable org config
    /// is logged and the rest goes on; either way it ends after tracking, with the queues it started.
    /// Usage: CallerExample.exe desktop.txt input.txt window
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            Environment.SetEnvironmentVariable("STANDIN_DESKTOP", Path.GetFullPath(args[0]));
            Environment.SetEnvironmentVariable("STANDIN_INPUT", Path.GetFullPath(args[1]));
            var window = Convert.ToInt32(args[2]);
            LoggerInitializer.InitializeStudioLogger(typeof(Program));

            // The org config says whether monitoring is on and how often resources are sampled.
            ConfigHelper.GetMonitoringData();
            ResourceObserver.Instance.MonitorProcess(ProcessUtil.GetProcessIdFromHandle((IntPtr)window), new ProcessTimeouts { InfoTimeoutMs = 1000, MemoryThreshold = 1 });
            ResourceObserver.Instance.Start();

            EventProducerAsync.Instance.Process();
            EventProducerConsumer<MouseHookEvent>.Instance.Process();
            FinderEventHandler.AddOrRemoveUserEvents(new EventRegistration { notificationType = Message.registeruserevents, wnd_handle = window, event_ids = "1,11" });
            MouseEventsTracker.Instance.RegisterHook();
            KeyboardEventTracker.Instance.RegisterHook();
            Thread.Sleep(2500);
            MouseEventsTracker.Instance.UnRegisterHook();
            KeyboardEventTracker.Instance.UnRegisterHook();

            // The example ends the two queues it started, so the process ends with Main.
            EventProducerAsync.Instance.Dispose();
            EventProducerConsumer<MouseHookEvent>.Instance.Dispose();
        }
    }
}
