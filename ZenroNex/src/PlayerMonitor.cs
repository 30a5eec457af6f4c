using System;
using System.Threading;
using CalbeFen;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using ZenroNex.Helpers;
using ZenroNex.Observer;

namespace ZenroNex
{
    public static class PlayerMonitor
    {
        public static void StartPlayerIfRequired()
        {
            // Suspension ends the whole process, not just this check, so no further ticks run
            // after it.
            if (ConfigHelper.IsHealthCheckerSuspended())
            {
                Log.Info("Health Checker config is disabled. Exiting health checker");
                ObserverUtility.SendLog("Health Checker config is disabled. Exiting health checker", ObserverConst.LogLevel.INFO);
                Environment.Exit(0);
            }

            if (ProcessHelper.IsPlayerRunning())
            {
                Log.Info("Player is running. Bypassing current check.");
                return;
            }

            Log.Warn("Player is not running. Checking if it needs to be started.");

            // With SLI enabled the updater check is skipped and counts as not running.
            var isAutoUpdaterRunning = !StartupConfiguration.Instance.IsSliEnabled && ProcessHelper.IsAutoUpdaterRunning();

            // The player is restarted only when it was not deliberately stopped, no updater or
            // editor is running and the product is not suspended.
            if (!ConfigHelper.IsPlayerStopped()
                && !isAutoUpdaterRunning
                && !ProcessHelper.IsEditorRunning()
                && !ConfigHelper.IsTaldabexSuspended()
                )
            {
                if (ConfigHelper.IsNativeObserverEnabled())
                {
                    try
                    {
                        // Logs are read before the restart so the error lines from the run that
                        // just ended are sent, not lines from the new run.
                        ObserverHelper.ProcessGalleTraLogs();
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error capturing player logs for observer: ", ex);
                    }   
                }

                ProcessHelper.StartPlayer();

                Thread.Sleep(3000); //this wait is to get the player started

                // The updater starts only after the player has had three seconds to launch.
                ProcessHelper.StartAutoUpdater();
            }
        }
    }
}
