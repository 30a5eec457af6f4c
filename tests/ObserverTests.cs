using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CalbeFen;
using CalbeFen.Contract;
using CalbeFen.Helper;
using CalbeFen.Observer;
using Xunit;

/// <summary>The telemetry observers, once the org config read by ConfigHelper turns monitoring on.</summary>
public class ObserverTests
{
    /// <summary>Ten minutes pass for an observer: its last Debug summary is moved back by that long.</summary>
    static void TenMinutesLater(object observer) =>
        observer.GetType().GetField("_lastDebugLogTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(observer, DateTime.UtcNow.AddMinutes(-10));

    /// <summary>
    /// Runs in the child; the 3 s sleep at the end gives the observers' timers time to log.
    /// </summary>
    static void Observe()
    {
        // Read first: the observers log only once the org config turns monitoring on.
        ConfigHelper.GetMonitoringData();
        EventDataObserver.Increment(SystemEventType.Keyboard);
        EventDataObserver.Increment(SystemEventType.Keyboard);
        EventDataObserver.Increment(SystemEventType.Mouse);
        // Done before Start so the summary is already due instead of after the interval.
        TenMinutesLater(EventDataObserver.Instance);
        EventDataObserver.Start();
        FinderObserver.Instance.Start();
        // 2.5 s shows as "Duration: 2500.0ms". The 4 shows as CacheCount and the 2 as Elements,
        // and the line is logged at ERROR.
        FinderObserver.Instance.Record("desktop_get_element_by_type", new Request { wnd_handle = "1001" }, TimeSpan.FromSeconds(2.5), "FinderV4", 4, 2);
        // With 100 ms and 300 ms, AverageTime is 0.200s and MaxTime is 0.300s, reported with
        // getfirstbytype.
        IPCObserver.Instance.Process(TimeSpan.FromMilliseconds(100), "getelementsbytype");
        IPCObserver.Instance.Process(TimeSpan.FromMilliseconds(300), "getfirstbytype");
        TenMinutesLater(IPCObserver.Instance);
        IPCObserver.Start();
        // 800 × 1024 characters log as "MessageSize: 800 KB", above the 700 KB threshold. The
        // source is the calling method.
        NetworkDataObserver.ProcessMessage(new string('x', 800 * 1024));
        // MemoryThreshold 0 makes any memory reading exceed it, so ResourceLimitExceeded is logged
        // with "Threshold: 0 MB". The 1500 ms info timeout falls within the 3 s sleep.
        ResourceObserver.Instance.Init(new Dictionary<string, ProcessTimeouts> { { "observed", new ProcessTimeouts { InfoTimeoutMs = 1500, MemoryThreshold = 0 } } });
        ResourceObserver.Instance.Start();
        SegmentationObserver.Start();
        // 7 s is over the 6 s threshold, so a WARN is logged. The quadrant coefficients are joined
        // with spaces.
        SegmentationObserver.Instance.Process(TimeSpan.FromSeconds(7), (IntPtr)1001, "Invoice", 3, 0.25, new[] { 0.5, 0.75 });
        ThreadCreationObserver.Instance.Increment(ThreadType.Finder);
        ThreadCreationObserver.Instance.Increment(ThreadType.Finder);
        ThreadCreationObserver.Instance.Increment(ThreadType.PopulateShadowUi);
        TenMinutesLater(ThreadCreationObserver.Instance);
        ThreadCreationObserver.Start();
        Thread.Sleep(3000);
    }

    [Fact]
    public void ObserversLogWhatTheyCollectOnceTheOrgConfigTurnsMonitoringOn()
    {
        using (var run = Caller.Start("{\"stop_taldabex\":false,\"stop_desktop_healthchecker\":false,\"config\":[{\"ent_id\":\"e1\",\"native_app_id\":[{\"Disable_Monitoring\":false,\"Performance_Sample_Rate\":1}]}]}"))
        {
            // Started before the child so ResourceObserver finds a process by the name "observed".
            run.StartNamed(Path.Combine(run.Root, "observed", "observed"));

            Assert.Equal(0, run.Run("-caller", "ObserverTests.Observe"));

            var log = run.Log("Caller.log");
            Assert.Contains("INFO Disable Monitoring - False\n", log);
            Assert.Contains("DEBUG [Impact][EventDataObserver] TotalEvents: 3, PowerModeChanged: 0, DisplaySettingsChanging: 0, DisplaySettingsChanged: 0, Keyboard: 2, Mouse: 1, ForegroundChanged: 0,", log);
            Assert.Contains("ERROR [Observability][Finder] Method: desktop_get_element_by_type, WindowHandle: 1001, Elements: 2, CacheCount: 4, Algorithm: FinderV4, Duration: 2500.0ms\n", log);
            Assert.Matches(@"DEBUG \[Impact\]\[IPCObserver\] AverageTime: 0\.200s, MaxTime: 0\.300s, MaxTimestamp: [-0-9T:.]+Z, IPCCallWithMaxTime: getfirstbytype, IpcCallCount: 2\n", log);
            Assert.Contains("ERROR [Impact][NetworkDataObserver] MessageSize: 800 KB, Threshold: 700 KB, MessageSource: ObserverTests.Observe\n", log);
            Assert.Contains("INFO [ResourceObserver] Starting with SampleRateInSeconds: 1\n", log);
            Assert.Matches(@"INFO \[Impact\]\[ResourceObserver\] Process: observed, MaxCpu: 0\.00%, MaxCpuTimeStamp: 0001-01-01T00:00:00\.0000000, AvgCpu: 0\.00%, MaxMemory: [0-9]+ MB, MaxMemoryTimeStamp: [-0-9T:.]+Z, AvgMemory: [0-9]+ MB\n", log);
            Assert.Matches(@"ERROR \[Impact\]\[ResourceLimitExceeded\] Process: observed, Metric: Memory, CurrentValue: [0-9]+ MB, Threshold: 0 MB\n", log);
            Assert.Contains("WARN [Impact][SegmentationObserver] ImageComparisonTime: 7.000s, Threshold: 6.000s\n", log);
            Assert.Contains("DEBUG [Observability][SegmentationObserver] PageTitle: Invoice, WindowHandle: 1001, NumberOfEvaluations: 3, CoefficientFullImage: 0.25, CoefficientQuadrants: 0.5 0.75, ImageComparisonTime: 7.000s, \n", log);
            Assert.Contains("DEBUG [Impact][ThreadCreationObserver] Finder: 2, CachePopulate: 0, Segmentation: 0, SystemEvent: 0, PopulateShadowUi: 1\n", log);
        }
    }

    static void EndOneOfTwo(string path, string first)
    {
        ConfigHelper.GetMonitoringData();
        using (var second = System.Diagnostics.Process.Start(path, "600"))
        {
            ResourceObserver.Instance.Init(new Dictionary<string, ProcessTimeouts> { { "observed", new ProcessTimeouts { InfoTimeoutMs = 600000 } } });
            ResourceObserver.Instance.Start();
            Thread.Sleep(1500);
            // Ended 1.5 s after sampling starts. The 2.5 s after it lets the observer sample again
            // with one process gone.
            second.Kill();
            second.WaitForExit();
            Thread.Sleep(2500);
            // Expected "True False": the process still running keeps its stats and the exited one
            // has none.
            Console.WriteLine((ResourceObserver.Instance.GetStats(int.Parse(first)) != null) + " " + (ResourceObserver.Instance.GetStats(second.Id) != null));
        }
    }

    [Fact]
    public void AnExitedProcessLeavesTheStatsOfItsName()
    {
        using (var run = Caller.Start("{\"config\":[{\"native_app_id\":[{\"Disable_Monitoring\":false,\"Performance_Sample_Rate\":1}]}]}"))
        {
            var path = Path.Combine(run.Root, "observed", "observed");
            var first = run.StartNamed(path);

            Assert.Equal(0, run.Run("-caller", "ObserverTests.EndOneOfTwo", path, first.Id.ToString()));

            Assert.Equal(new[] { "True False" }, Caller.Printed(run));
        }
    }

    static void Switch(string orgConfig, string first, string second, string third)
    {
        foreach (var config in new[] { first, second, third })
        {
            // Overwrite is needed because the org config already exists after the first copy.
            File.Copy(config, orgConfig, true);
            ConfigHelper.GetMonitoringData();
            Console.WriteLine(CommonUtil.DisableMonitoring + " " + CommonUtil.PerformanceSampleRateInSeconds);
        }
    }

    static void FetchUntilRefused(string orgConfig)
    {
        // The config as served, an empty body, a body without the config array, then none.
        foreach (var body in new[] { File.ReadAllText(orgConfig), "", "{\"stop_taldabex\":false}", null })
        {
            // Deleting the file makes the fetch fail.
            if (body == null)
                File.Delete(orgConfig);
            else
                File.WriteAllText(orgConfig, body);
            ConfigHelper.GetMonitoringData();
            Console.WriteLine(ConfigHelper.IsTaldabexSuspended() + " " + CommonUtil.DisableMonitoring + " " + CommonUtil.PerformanceSampleRateInSeconds + " '" + ConfigHelper.GetFirstEntIdFromConfig() + "'");
        }
    }

    [Fact]
    public void ARefusedOrUnreadableFetchIsLoggedAndTheFlagsKeepTheirValues()
    {
        using (var run = Caller.Start("{\"stop_taldabex\":true,\"config\":[{\"ent_id\":\"e1\",\"native_app_id\":[{\"Disable_Monitoring\":false,\"Performance_Sample_Rate\":3}]}]}"))
        {
            Assert.Equal(0, run.Run("-caller", "ObserverTests.FetchUntilRefused", Caller.OrgConfig(run)));

            // A failed or unreadable fetch keeps suspension, the monitoring flag and the rate.
            // Only the ent id reads empty.
            Assert.Equal(new[] { "True False 3 'e1'", "True False 3 ''", "True False 3 ''", "True False 3 ''" }, Caller.Printed(run));
            Assert.Contains("ERROR Error while fetching org app config.\n", run.Log("Caller.log"));
        }
    }

    [Fact]
    public void AnyDisablingAppTurnsMonitoringOffNoFlagLeavesItOffAndAnObserverFlagOffDoesNotEndTheRead()
    {
        using (var run = Caller.Start("{}"))
        {
            // 1st: one disabling app turns monitoring off and the rate 10 is taken. 2nd: no flag
            // leaves it off. 3rd: enable_native_observer false does not stop the read, and the
            // second entry gives 9.
            var configs = new[]
            {
                "[{\"native_app_id\":[{\"Disable_Monitoring\":false,\"Performance_Sample_Rate\":5},{\"Disable_Monitoring\":true,\"Performance_Sample_Rate\":10}]}]",
                "[{\"native_app_id\":[{\"Performance_Sample_Rate\":5},{\"Performance_Sample_Rate\":-1},{\"Performance_Sample_Rate\":20}]}]",
                "[{\"native_app_id\":[{\"enable_native_observer\":false,\"Disable_Monitoring\":false,\"Performance_Sample_Rate\":2}]},{\"native_app_id\":[{\"Disable_Monitoring\":true,\"Performance_Sample_Rate\":9}]}]"
            }.Select((config, i) =>
            {
                var path = Path.Combine(run.Data, i + ".json");
                File.WriteAllText(path, "{\"stop_taldabex\":false,\"config\":" + config + "}");
                return path;
            });

            // The Select is lazy, so the files are written when ToArray enumerates it, before Run.
            Assert.Equal(0, run.Run(new[] { "-caller", "ObserverTests.Switch", Caller.OrgConfig(run) }.Concat(configs).ToArray()));

            Assert.Equal(new[] { "True 10", "True -1", "True 9" }, Caller.Printed(run));
        }
    }
}
