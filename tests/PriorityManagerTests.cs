using System.Threading;
using CalbeFen.PlayerPriority;
using Xunit;

public class PriorityManagerTests
{
    public PriorityManagerTests()
    {
        StandinDesktop.Use();
    }

    static Thread Sleeping()
    {
        // Highest, so a move to Normal is visible.
        var thread = new Thread(() => Thread.Sleep(3000)) { Priority = ThreadPriority.Highest };
        thread.Start();
        return thread;
    }

    [Fact]
    public void StartedManagerGivesTheMedianAndMovesAttachedThreadsToItsPriority()
    {
        var thread = Sleeping();
        var manager = PriorityManager.Instance;
        float median = -1;

        var log = StandinDesktop.Log(() =>
        {
            manager.Start();
            Thread.Sleep(300);
            median = manager.GetCPUMedian();
            manager.Attach(thread);
            manager.Detach(thread);
            // Stop leaves the shared instance stopped, which the other test relies on.
            manager.Stop();
        });

        // Mono has no "Processor Information" counter: every sample reads 0, so the priority stays Normal.
        Assert.Equal(0, median);
        Assert.Equal(ThreadPriority.Normal, thread.Priority);
        Assert.Contains($"Thread[{thread.ManagedThreadId}] is attached", log);
        Assert.Contains($"New attached thread[{thread.ManagedThreadId}] priority is changed to Normal", log);
        Assert.Contains($"Thread[{thread.ManagedThreadId}] is detached", log);
    }

    [Fact]
    public void StoppedManagerLeavesThreadsAlone()
    {
        // The manager is not started here, so Attach neither changes the priority nor logs.
        var thread = Sleeping();

        var log = StandinDesktop.Log(() =>
        {
            PriorityManager.Instance.Attach(thread);
            PriorityManager.Instance.Detach(thread);
        });

        Assert.Equal(ThreadPriority.Highest, thread.Priority);
        Assert.Empty(log);
    }
}
