using System;
using System.IO;
using System.Linq;

/// <summary>
/// Points the UI Automation and Win32 stand-ins of this test process at tests/data/desktop.txt and
/// gives CalbeFen its logger, as the library's caller does first.
/// </summary>
public static class StandinDesktop
{
    public static readonly string Data = Path.Combine(Path.GetDirectoryName(typeof(StandinDesktop).Assembly.Location), "data");

    static StandinDesktop()
    {
        Environment.SetEnvironmentVariable("STANDIN_DESKTOP", Path.Combine(Data, "desktop.txt"));
        CalbeFen.Logger.Initialize(log4net.LogManager.GetLogger("Tests"));
    }

    public static void Use()
    {
    }

    /// <summary>Runs the action with the console's output captured and returns the lines written.</summary>
    public static string[] Console(Action action, int waitMilliseconds = 0)
    {
        var writer = new StringWriter();
        var original = System.Console.Out;
        System.Console.SetOut(writer);
        try
        {
            action();
            System.Threading.Thread.Sleep(waitMilliseconds);
        }
        finally
        {
            System.Console.SetOut(original);
        }
        return writer.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>Runs the action with the library's log events captured and returns their messages.</summary>
    public static string[] Log(Action action)
    {
        var logger = (log4net.Repository.Hierarchy.Logger)CalbeFen.Logger.Log.Logger;
        var memory = new log4net.Appender.MemoryAppender();
        logger.Repository.Configured = true;
        logger.AddAppender(memory);
        try
        {
            action();
        }
        finally
        {
            logger.RemoveAppender(memory);
        }
        return memory.GetEvents().Select(e => e.RenderedMessage).ToArray();
    }
}
