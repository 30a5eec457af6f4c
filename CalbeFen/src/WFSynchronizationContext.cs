using System.Threading;
using System.Threading.Tasks;

namespace CalbeFen
{
    /// <summary>
    /// Provides a unified way to share data across w4w and component
    /// </summary>
    public class WFSynchronizationContext
    {
        /// <summary>
        /// Every member is set once in the constructor and read-only afterwards, so a step, its
        /// task and its cancellation source always travel together.
        /// </summary>
        public int Step { get; private set; }

        public Task ScheduledTask { get; private set; }

        public CancellationTokenSource CancellationTokenSource { get; private set; }

        public WFSynchronizationContext(int step, Task scheduledTask, CancellationTokenSource cts)
        {
            Step = step;
            ScheduledTask = scheduledTask;
            CancellationTokenSource = cts;
        }
    }
}
