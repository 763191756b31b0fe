using System;
using System.Threading;

namespace Amib.Threading.Internal
{
    /// <summary>
    /// A queued callback and its result. The pool runs items in the order they were queued, so
    /// the group and the item settings are not used.
    /// </summary>
    public class WorkItem : IWorkItemResult
    {
        private readonly WorkItemCallback _callback;
        private readonly object _state;
        private readonly ManualResetEvent _completed;
        private object _result;
        private Exception _exception;

        public WorkItem(IWorkItemsGroup workItemsGroup, WorkItemInfo workItemInfo, WorkItemCallback callback, object state)
        {
            _callback = callback;
            _state = state;
            _completed = EventWaitHandleFactory.CreateManualResetEvent(false);
        }

        /// <summary>
        /// Runs the callback on the calling (pool) thread and releases the waiters.
        /// </summary>
        internal void Execute()
        {
            try
            {
                _result = _callback(_state);
            }
            catch (Exception ex)
            {
                _exception = ex;
            }
            _completed.Set();
        }

        public object GetResult()
        {
            _completed.WaitOne();
            if (_exception != null)
            {
                throw new WorkItemResultException("The work item threw an exception.", _exception);
            }
            return _result;
        }
    }
}
