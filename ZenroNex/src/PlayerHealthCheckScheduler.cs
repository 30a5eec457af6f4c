using System;
using System.Timers;
using CalbeFen.Helper;
using static CalbeFen.Logger;

namespace ZenroNex
{
    /// <summary>
    /// Runs the player health check on a repeating System.Timers.Timer, so each check fires on a
    /// thread-pool thread and not on the UI message loop.
    /// </summary>
    public class PlayerHealthCheckScheduler
    {
        private Timer playerHealthCheckTimer;
        public PlayerHealthCheckScheduler()
        {
            playerHealthCheckTimer = new Timer();
        }

        public void Start()
        {
            playerHealthCheckTimer.Interval = ConfigHelper.GetHealthCheckInterval();

            playerHealthCheckTimer.AutoReset = true;

            playerHealthCheckTimer.Elapsed += new ElapsedEventHandler(OnTimeoutElapsed);

            playerHealthCheckTimer.Enabled = true;
        }

        private void OnTimeoutElapsed(object source, ElapsedEventArgs e)
        {
            try
            {
                // Any exception is caught here so one failed check never stops later ticks.
                PlayerMonitor.StartPlayerIfRequired();

            }
            catch (Exception ex)
            {
                Log.Error("Error while checking for player health",ex);
            }
            finally
            {
                GC.Collect();
            }
        }
    }
}
