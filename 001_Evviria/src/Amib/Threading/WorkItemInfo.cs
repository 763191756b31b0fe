/*
 * Holds the settings of one work item as six settable properties. The copy constructor gives a
 * separate instance with the same values, so changing the copy leaves the source untouched.
 */
namespace Amib.Threading
{
    /// <summary>
    /// The settings of one work item.
    /// </summary>
    public class WorkItemInfo
    {
        public WorkItemInfo()
        {
        }

        /// <summary>
        /// Each property is copied by hand, so a property added to the class keeps its default in
        /// copies unless it is also copied here.
        /// </summary>
        public WorkItemInfo(WorkItemInfo workItemInfo)
        {
            UseCallerCallContext = workItemInfo.UseCallerCallContext;
            UseCallerHttpContext = workItemInfo.UseCallerHttpContext;
            DisposeOfStateObjects = workItemInfo.DisposeOfStateObjects;
            CallToPostExecute = workItemInfo.CallToPostExecute;
            PostExecuteWorkItemCallback = workItemInfo.PostExecuteWorkItemCallback;
            WorkItemPriority = workItemInfo.WorkItemPriority;
        }

        public bool UseCallerCallContext { get; set; }

        public bool UseCallerHttpContext { get; set; }

        public bool DisposeOfStateObjects { get; set; }

        public CallToPostExecute CallToPostExecute { get; set; }

        public PostExecuteWorkItemCallback PostExecuteWorkItemCallback { get; set; }

        public WorkItemPriority WorkItemPriority { get; set; }
    }
}
