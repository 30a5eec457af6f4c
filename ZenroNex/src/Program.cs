using log4net;
using System;
using System.Reflection;
using System.Windows.Forms;
using CalbeFen;
using CalbeFen.LoggerUtil;
using ZenroNex.Observer;
using ILog = log4net.ILog;

namespace ZenroNex
{
    /// <summary>
    /// Headless entry point: it sets up logging, starts the scheduler, then blocks on a message
    /// loop.
    /// </summary>
    class Program
    {
        private static ILog Log;

        static void Main(string[] args)
        {
            try
            {
                // Logging must come first because the scheduler and the telemetry sender both log.
                InitializeLogger();

                PlayerHealthCheckScheduler scheduler = new PlayerHealthCheckScheduler();

                scheduler.Start();

                new PlayerPriority.PriorityChanger(Helpers.ProcessHelper.CalriFenName).Start();

                // Without a message loop Main would return and the process would exit before the
                // first timer tick.
                Application.Run(); // To make the app a headless one. Keeps the app running
            }
            catch (Exception ex)
            {
                try
                {
                    // A logger that failed to initialise could throw again, so that exception is
                    // swallowed.
                    CalbeFen.Logger.Log.Error("Error while starting health check scheduler.",ex);
                }
                catch (Exception) { }
            }
        }

        private static void InitializeLogger()
        {
            // The property must be set before Configure so the log4net config can expand the file
            // path.
            GlobalContext.Properties["LogFilePath"] = GetLogPath();

            log4net.Config.XmlConfigurator.Configure();

            Log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            CalbeFen.Logger.Initialize(Log);

            // With an empty id, Initialise falls back to the org id from the registry.
            ObserverUtility.Initialise("");

            ObserverUtility.SendLog("Initialize server logger.....", ObserverConst.LogLevel.INFO);
        }

        private static string GetLogPath()
        {
            if (StartupConfiguration.Instance.IsSliEnabled)
            {
                return System.IO.Path.Combine(
                    LoggerInitializer.GetSliPlayerLogPathForUser(), 
                    "ZenroNex.log"
                    );
            }

            // Relative to the working directory, not to the executable's folder.
            return ".\\log\\ZenroNex.log";
        }
    }
}
