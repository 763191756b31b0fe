namespace Amib.Threading
{
    /// <summary>
    /// Read access to the thread pool's performance counters.
    /// </summary>
    public interface ISTPPerformanceCountersReader
    {
        long InUseThreads { get; }

        long ActiveThreads { get; }

        /// <summary>
        /// The first two members count threads. These last two count work items.
        /// </summary>
        long WorkItemsQueued { get; }

        long WorkItemsProcessed { get; }
    }
}
