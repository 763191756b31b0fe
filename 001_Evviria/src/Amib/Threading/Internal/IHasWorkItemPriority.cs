namespace Amib.Threading.Internal
{
    /// <summary>
    /// IHasWorkItemPriority interface.
    /// Created in order to make WorkItemsQueue agnostic to the
    /// WorkItem's priority.
    /// </summary>
    public interface IHasWorkItemPriority
    {
        /// <summary>
        /// Get the priority of the work item
        /// </summary>
        WorkItemPriority WorkItemPriority { get; }
    }
}
