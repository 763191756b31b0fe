using System;

namespace Amib.Threading.Internal
{
	/// <summary>
	/// A delegate to call when the state of a work item changes.
	/// </summary>
	internal delegate void WorkItemStateCallback(WorkItem workItem);
}

namespace Amib.Threading
{
	/// <summary>
	/// A delegate to call after the InUseWorkItemThread was terminated.
	/// Called only if WorkItem times out.
	/// </summary>
	public delegate void ThreadTerminationHandler();

	/// <summary>
	/// A delegate to call after a thread is created, 
	/// but before it's first use.
	/// </summary>
	public delegate void ThreadInitializationHandler();

	/// <summary>
	/// A delegate to call when the WorkItemsGroup becomes idle
	/// </summary>
	/// <param name="workItemsGroup">A reference to the WorkItemsGroup that became idle</param>
	public delegate void WorkItemsGroupIdleHandler(IWorkItemsGroup workItemsGroup);

	/// <summary>
	/// A delegate to call after a thread finished processing a work item.
	/// </summary>
	/// <param name="workItemResult">The allocated work item result object.
	/// The object can be null if NoOpWorkItemsFactory is used.</param>
	/// <remarks>If you want to use the IWorkItemResult object inside this method it's your
	/// responsibility to call the Close() method.</remarks>
	public delegate void PostExecuteWorkItemCallback(IWorkItemResult wir);

	/// <summary>
	/// A delegate to call after a thread finished processing a typed work item.
	/// </summary>
	public delegate void PostExecuteWorkItemCallback<TResult>(IWorkItemResult<TResult> wir);

	/// <summary>
	/// A delegate that represents the method to run as the work item.
	/// </summary>
	/// <param name="state">A state object for the method to run</param>
	public delegate object WorkItemCallback(object state);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate void Action();

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate void Action<T1, T2>(T1 arg1, T2 arg2);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate void Action<T1, T2, T3>(T1 arg1, T2 arg2, T3 arg3);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate void Action<T1, T2, T3, T4>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate TResult Func<TResult>();

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate TResult Func<T, TResult>(T arg1);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate TResult Func<T1, T2, TResult>(T1 arg1, T2 arg2);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate TResult Func<T1, T2, T3, TResult>(T1 arg1, T2 arg2, T3 arg3);

	/// <summary>
	/// Represents a method to be executed by a thread pool.
	/// </summary>
	public delegate TResult Func<T1, T2, T3, T4, TResult>(T1 arg1, T2 arg2, T3 arg3, T4 arg4);
}
