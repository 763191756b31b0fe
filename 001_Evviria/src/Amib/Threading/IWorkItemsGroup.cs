namespace Amib.Threading
{
    /// <summary>
    /// A queue of work items; the SmartThreadPool is one.
    /// </summary>
    public interface IWorkItemsGroup
    {
    }
}
