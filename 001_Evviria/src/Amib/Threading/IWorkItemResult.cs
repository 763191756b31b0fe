namespace Amib.Threading
{
    /// <summary>
    /// The result of a queued work item.
    /// </summary>
    public interface IWorkItemResult
    {
        /// <summary>
        /// Waits for the work item and returns what its callback returned. If the callback threw,
        /// a WorkItemResultException wrapping that exception is thrown.
        /// </summary>
        object GetResult();
    }
}
