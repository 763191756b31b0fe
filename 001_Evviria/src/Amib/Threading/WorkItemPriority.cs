namespace Amib.Threading
{
    /// <summary>
    /// Priority of a work item.
    /// </summary>
    public enum WorkItemPriority
    {
        /// <summary>
        /// The values rise with priority: Lowest is 0 and Highest is 4.
        /// </summary>
        Lowest = 0,
        BelowNormal = 1,
        Normal = 2,
        AboveNormal = 3,
        Highest = 4,
    }
}
