/*
 * Interfaces for work-item results. IWaitableResult hands out an untyped or a typed result object.
 * IWorkItemResult<TResult> adds ways to fetch the result, status flags, cancellation, priority and
 * the stored state.
 */
using System;
using System.Threading;

namespace Amib.Threading
{
    /// <summary>
    /// A result that can be waited on.
    /// </summary>
    public interface IWaitableResult
    {
        IWorkItemResult GetWorkItemResult();

        /// <summary>
        /// The caller picks TResult, so one waitable object can give out a typed view of its
        /// result.
        /// </summary>
        IWorkItemResult<TResult> GetWorkItemResultT<TResult>();
    }

    /// <summary>
    /// The typed result of a work item.
    /// </summary>
    public interface IWorkItemResult<TResult> : IWaitableResult
    {
        /// <summary>
        /// The GetResult overloads take a timeout in milliseconds or as a TimeSpan, an optional
        /// cancel wait handle, and an optional out Exception.
        /// </summary>
        TResult GetResult();

        TResult GetResult(int millisecondsTimeout, bool exitContext);

        TResult GetResult(TimeSpan timeout, bool exitContext);

        TResult GetResult(int millisecondsTimeout, bool exitContext, WaitHandle cancelWaitHandle);

        TResult GetResult(TimeSpan timeout, bool exitContext, WaitHandle cancelWaitHandle);

        TResult GetResult(out Exception e);

        TResult GetResult(int millisecondsTimeout, bool exitContext, out Exception e);

        TResult GetResult(TimeSpan timeout, bool exitContext, out Exception e);

        TResult GetResult(int millisecondsTimeout, bool exitContext, WaitHandle cancelWaitHandle, out Exception e);

        TResult GetResult(TimeSpan timeout, bool exitContext, WaitHandle cancelWaitHandle, out Exception e);

        bool IsCompleted { get; }

        bool IsCanceled { get; }

        object State { get; }

        /// <summary>
        /// The overload with abortExecution takes a flag that this one does not.
        /// </summary>
        bool Cancel();

        bool Cancel(bool abortExecution);

        WorkItemPriority WorkItemPriority { get; }

        TResult Result { get; }

        object Exception { get; }
    }
}
