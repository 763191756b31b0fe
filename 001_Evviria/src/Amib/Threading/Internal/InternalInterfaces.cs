// 'param' tag is not valid
#pragma warning disable 1591

namespace Amib.Threading.Internal
{
    /// <summary>
    /// This interface expose methods that only the SmartThreadPool class 
    /// should access. 
    /// </summary>
    internal interface IInternalWorkItemResult
    {
        /// <summary>
        /// Holds the WorkItem state callback of the work item.
        /// </summary>
        event WorkItemStateCallback OnWorkItemStarted;

        /// <summary>
        /// Signals that the work item has been completed
        /// </summary>
        event WorkItemStateCallback OnWorkItemCompleted;
    }

    #region InternalWaitableResult class

    /// <summary>
    /// Summary description for IInternalWaitableResult.
    /// </summary>
    internal interface IInternalWaitableResult
    {
        /// <summary>
        /// Internal counterpart of IWaitableResult.GetWorkItemResult. Only the pool's own assembly
        /// can see it, while the public interface stays unchanged.
        /// </summary>
        IWorkItemResult GetWorkItemResult();        
    }

    #endregion
}

#pragma warning restore 1591
