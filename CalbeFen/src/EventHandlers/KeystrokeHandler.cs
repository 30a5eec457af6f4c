using System;
using System.Threading;

namespace CalbeFen.EventHandlers
{
    /// <summary>
    /// Remembers when the user last pressed a key, so work that must not run while the user types
    /// can wait for a pause.
    /// </summary>
    public class KeystrokeHandler
    {
        public static KeystrokeHandler Instance { get; } = new KeystrokeHandler();

        private int _lastKeystrokeTick = Environment.TickCount;

        public void Register()
        {
            Interlocked.Exchange(ref _lastKeystrokeTick, Environment.TickCount);
        }

        /// <summary>
        /// Returns once no key has been pressed for the given milliseconds; check runs on every
        /// round, so it can end the wait by throwing.
        /// </summary>
        public void WaitFor(int milliseconds, Action check)
        {
            check();
            while (Environment.TickCount - Volatile.Read(ref _lastKeystrokeTick) < milliseconds)
            {
                Thread.Sleep(10);
                check();
            }
        }
    }
}
