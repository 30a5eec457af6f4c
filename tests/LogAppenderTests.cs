using System;
using System.IO;
using System.Linq;
using System.Threading;
using CalbeFen;
using CalbeFen.LoggerUtil;
using Newtonsoft.Json.Linq;
using Xunit;

/// <summary>The log4net add-ons, wired by the caller's log4net configuration (data/caller.config).</summary>
public class LogAppenderTests
{
    /// <summary>
    /// Runs in the child started with "-caller"; everything logged here goes through the appenders
    /// set up by the caller's configuration.
    /// </summary>
    static void LogEvents()
    {
        // Read before logging because the versions are appended to every message sent. The fake
        // javac below makes javaVersion predictable.
        SoftwaresVersionInfo.ExtractVersions();
        // The fields become metadata without their units: "812 MB" gives "812" and "800 MB" gives
        // "800", and MessageType is taken from the second bracket.
        Logger.Log.Info("[Impact][ResourceLimitExceeded] Process: nw, Metric: Memory, CurrentValue: 812 MB, Threshold: 800 MB");
        // The three identical lines are sent as three JSON events, but the file writes them once
        // as "(3) Retrying".
        for (int i = 0; i < 3; i++)
            Logger.Log.Info("Retrying");
        Logger.Log.Info("Done");
        Logger.Log.Warn("Slow");
        // Lets the pending events go out before the child returns.
        Thread.Sleep(200);
    }

    [Fact]
    public void EventsComeOutAsJsonWithMetadataAndVersionsAndRepeatsAreCountedInTheFile()
    {
        using (var run = Caller.Start())
        {
            // An older compiler, which writes its version to the error stream.
            var javac = Path.Combine(run.Root, "jdk", "javac");
            ProgramRun.FakeProgram(javac);
            // The version goes to stderr, and "javac 1.8.0_202" is still expected as javaVersion.
            File.WriteAllText(javac, "#!/bin/sh\necho 'javac 1.8.0_202' >&2\n");
            // Prepended so this javac is found before any installed one.
            run.Environment["PATH"] = Path.GetDirectoryName(javac) + ":" + Environment.GetEnvironmentVariable("PATH");

            Assert.Equal(0, run.Run("-caller", "LogAppenderTests.LogEvents"));

            var sent = Caller.Json(run);
            var limit = sent.Single(e => ((string)e["message"]).Contains("ResourceLimitExceeded"));
            Assert.Equal(19, (int)limit["notificationType"]);
            Assert.Equal("INFO", (string)limit["level"]);
            Assert.Equal("LogAppenderTests", (string)limit["classname"]);
            Assert.Equal("LogEvents", (string)limit["methodname"]);
            // The platform is a single space, not empty.
            Assert.Equal(" ", (string)limit["platform"]);
            Assert.True((bool)limit["desktop_to_web_log"]);
            Assert.Equal("{\"Process\":\"nw\",\"Metric\":\"Memory\",\"CurrentValue\":\"812\",\"Threshold\":\"800\",\"MessageType\":\"ResourceLimitExceeded\"}", limit["metadata"].ToString(Newtonsoft.Json.Formatting.None));
            var message = (string)limit["message"];
            Assert.Contains(" INFO [1] LogAppenderTests.LogEvents (0) - [Impact][ResourceLimitExceeded] Process: nw, Metric: Memory, CurrentValue: 812 MB, Threshold: 800 MB {", message);
            // The versions follow the message.
            var versions = JObject.Parse(message.Substring(message.IndexOf(" {") + 1));
            // Values and keys are paired by position.
            Assert.Equal(new[] { "javac 1.8.0_202", Environment.Version.ToString(), "7.4", "1.2.3", "0.86.0", "2.1" },
                new[] { "javaVersion", "dotNetVersion", "autoUpdateVersion", "playerVersion", "mainNWJSVersion", "embedVersion" }.Select(v => (string)versions[v]));
            Assert.Equal(3, sent.Count(e => ((string)e["message"]).Contains(" - Retrying {")));
            Assert.Equal("WARN", (string)sent.Single(e => ((string)e["message"]).Contains(" - Slow {"))["level"]);

            var file = run.Log("Caller.log").Split('\n');
            // A repeated message gets one file line with its count in parentheses. A single one
            // gets no count.
            Assert.Equal(new[] { "[1] INFO (3) Retrying", "[1] INFO Done" }, file.Where(l => l.Contains("Retrying") || l.Contains("Done")));
        }
    }

    static void LogFromThreads()
    {
        Logger.Log.Info("Waiting");
        foreach (var name in new[] { "A", "B" })
        {
            // The "Waiting" lines from the main thread, A and B come out as one line, "[A,B] INFO
            // (3) Waiting".
            var thread = new Thread(() => Logger.Log.Info("Waiting")) { Name = name };
            thread.Start();
            thread.Join();
        }
        Thread.Sleep(200);
        // The logger is shut down as a program ending does, before the 50 ms pass.
        Logger.Log.Info("Ending");
        // Shutdown writes out the pending "Ending" line, which the quiet spell would not have
        // released yet.
        log4net.LogManager.Shutdown();
    }

    [Fact]
    public void RepeatsFromOtherThreadsAreWrittenOnceAfterAQuietSpellUnderTheirThreadNamesAndTheLastOneOnClose()
    {
        using (var run = Caller.Start())
        {
            Assert.Equal(0, run.Run("-caller", "LogAppenderTests.LogFromThreads"));

            Assert.Equal("[A,B] INFO (3) Waiting\n[1] INFO Ending", run.Log("Caller.log").TrimEnd('\n'));
        }
    }
}
