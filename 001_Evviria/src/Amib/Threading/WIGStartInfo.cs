namespace Amib.Threading
{
    /// <summary>
    /// The settings a work items group gives the work items queued in it.
    /// </summary>
    public class WIGStartInfo
    {
        public bool UseCallerCallContext { get; set; }

        public bool UseCallerHttpContext { get; set; }

        public bool DisposeOfStateObjects { get; set; }

        public CallToPostExecute CallToPostExecute { get; set; }

        public PostExecuteWorkItemCallback PostExecuteWorkItemCallback { get; set; }

        public WorkItemPriority WorkItemPriority { get; set; }
    }
}
