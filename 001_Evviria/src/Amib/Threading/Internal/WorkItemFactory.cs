using System;

namespace Amib.Threading.Internal
{
	/// <summary>
	/// Builds WorkItem instances for a work items group. Each overload fills a new WorkItemInfo
	/// from the group's start settings, then lets explicit arguments override single fields.
	/// </summary>
	public class WorkItemFactory
	{
		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback)
		{
			// The null binds to state, so the callback gets no context object and every setting
			// comes from wigStartInfo.
			return CreateWorkItem(workItemsGroup, wigStartInfo, callback, null);
		}


		/// <summary>
		/// Same as the group defaults except the priority, which comes from the argument instead of
		/// wigStartInfo.
		/// </summary>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, WorkItemPriority workItemPriority)
		{
			// The null binds to state; an enum cannot take null, so this resolves to the
			// state-and-priority overload.
			return CreateWorkItem(workItemsGroup, wigStartInfo, callback, null, workItemPriority);
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="workItemInfo">A WorkItem's info</param>
		/// <param name="callback">A callback to execute</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemInfo workItemInfo, WorkItemCallback callback)
		{
			return CreateWorkItem(workItemsGroup, wigStartInfo, workItemInfo, callback, null);
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state)
		{
			// A multicast delegate throws NotSupportedException before anything is built; a null
			// callback is not rejected here.
			ValidateCallback(callback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			// CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
			WorkItemInfo workItemInfo = new WorkItemInfo();
			// Field-by-field copy from the group settings. A field added to WorkItemInfo must be
			// copied here and in the sibling overloads, or it keeps its default.
			workItemInfo.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			workItemInfo.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			workItemInfo.PostExecuteWorkItemCallback = wigStartInfo.PostExecuteWorkItemCallback;
			workItemInfo.CallToPostExecute = wigStartInfo.CallToPostExecute;
			workItemInfo.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;
			workItemInfo.WorkItemPriority = wigStartInfo.WorkItemPriority;

			WorkItem workItem = new WorkItem(
				workItemsGroup,
				workItemInfo,
				callback,
				state);

			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state, WorkItemPriority workItemPriority)
		{
			ValidateCallback(callback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			// CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
			WorkItemInfo workItemInfo = new WorkItemInfo();
			workItemInfo.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			workItemInfo.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			workItemInfo.PostExecuteWorkItemCallback = wigStartInfo.PostExecuteWorkItemCallback;
			workItemInfo.CallToPostExecute = wigStartInfo.CallToPostExecute;
			workItemInfo.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;
			// The explicit priority replaces the group's WorkItemPriority; every other field still
			// comes from wigStartInfo.
			workItemInfo.WorkItemPriority = workItemPriority;

			WorkItem workItem = new WorkItem(
				workItemsGroup,
				workItemInfo,
				callback,
				state);
			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="workItemInfo">A WorkItem's info</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemInfo workItemInfo, WorkItemCallback callback, object state)
		{
			ValidateCallback(callback);
			// The supplied info's post-execute callback must also be a single delegate. A null
			// workItemInfo throws NullReferenceException here.
			ValidateCallback(workItemInfo.PostExecuteWorkItemCallback);

			// Settings come only from workItemInfo. The item receives a new WorkItemInfo built
			// from it, not the caller's instance.
			WorkItem workItem = new WorkItem(
				workItemsGroup,
				new WorkItemInfo(workItemInfo),
				callback,
				state);
			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <param name="postExecuteWorkItemCallback">A delegate to call after the callback completion</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback)
		{
			ValidateCallback(callback);
			// The explicit post-execute callback replaces the group's. It gets the same
			// single-delegate check, and null passes.
			ValidateCallback(postExecuteWorkItemCallback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			// CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
			var wii = new WorkItemInfo();
			wii.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			wii.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			wii.PostExecuteWorkItemCallback = postExecuteWorkItemCallback;
			wii.CallToPostExecute = wigStartInfo.CallToPostExecute;
			wii.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;
			wii.WorkItemPriority = wigStartInfo.WorkItemPriority;

			WorkItem workItem = new WorkItem(
				workItemsGroup,
				wii, // CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
				callback,
				state);

			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <param name="postExecuteWorkItemCallback">A delegate to call after the callback completion</param>
		/// <param name="workItemPriority">The work item priority</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback, WorkItemPriority workItemPriority)
		{
			ValidateCallback(callback);
			ValidateCallback(postExecuteWorkItemCallback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			// CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
			var wii = new WorkItemInfo();
			wii.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			wii.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			wii.PostExecuteWorkItemCallback = postExecuteWorkItemCallback;
			wii.CallToPostExecute = wigStartInfo.CallToPostExecute;
			wii.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;
			// Both the post-execute callback and the priority come from the arguments; the rest
			// comes from wigStartInfo.
			wii.WorkItemPriority = workItemPriority;

			WorkItem workItem = new WorkItem(
				workItemsGroup,
				wii, // CallToPostExecute is inherited from the WorkItemsGroup STPStartInfo.
				callback,
				state);
			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <param name="postExecuteWorkItemCallback">A delegate to call after the callback completion</param>
		/// <param name="callToPostExecute">Indicates on which occasions to call to the
		/// post execute callback</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback, CallToPostExecute callToPostExecute)
		{
			ValidateCallback(callback);
			ValidateCallback(postExecuteWorkItemCallback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			var wii = new WorkItemInfo();
			wii.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			wii.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			wii.PostExecuteWorkItemCallback = postExecuteWorkItemCallback;
			// An explicit CallToPostExecute overrides the group setting, unlike the shorter
			// overloads where it is inherited.
			wii.CallToPostExecute = callToPostExecute;
			wii.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;
			wii.WorkItemPriority = wigStartInfo.WorkItemPriority;
			WorkItem workItem = new WorkItem(
				workItemsGroup,
                wii,
				callback,
				state);
			
			return workItem;
		}

		/// <summary>
		/// Create a new WorkItem
		/// </summary>
		/// <param name="workItemsGroup">The WorkItemsGroup of this workItem</param>
		/// <param name="wigStartInfo">The WIGStartInfo that defines the behavior of the WorkItem</param>
		/// <param name="callback">A callback to execute</param>
		/// <param name="state">The context of the WorkItem</param>
		/// <param name="postExecuteWorkItemCallback">A delegate to call after the callback completion</param>
		/// <param name="callToPostExecute">Indicates on which occasions to call to the
		/// post execute callback</param>
		/// <param name="workItemPriority">The work item priority</param>
		/// <returns>Returns a work item</returns>
		public static WorkItem CreateWorkItem(IWorkItemsGroup workItemsGroup, WIGStartInfo wigStartInfo, WorkItemCallback callback, object state, PostExecuteWorkItemCallback postExecuteWorkItemCallback, CallToPostExecute callToPostExecute, WorkItemPriority workItemPriority)
		{
			ValidateCallback(callback);
			ValidateCallback(postExecuteWorkItemCallback);

			// Create the WorkItem and make sure it gets the proper STPStartInfo.
			var wii = new WorkItemInfo();
			wii.UseCallerCallContext = wigStartInfo.UseCallerCallContext;
			wii.UseCallerHttpContext = wigStartInfo.UseCallerHttpContext;
			wii.PostExecuteWorkItemCallback = postExecuteWorkItemCallback;
			wii.CallToPostExecute = callToPostExecute;
			// Callback, occasions and priority all come from arguments. Only the context flags and
			// DisposeOfStateObjects come from wigStartInfo.
			wii.WorkItemPriority = workItemPriority;
			wii.DisposeOfStateObjects = wigStartInfo.DisposeOfStateObjects;

			WorkItem workItem = new WorkItem(
				workItemsGroup,
				wii,
				callback,
				state);
			
			return workItem;
		}

		/// <summary>
		/// Validate the callback doens't have out or ref parameters
		/// </summary>
		/// <param name="callback">The callback to validate</param>
		private static void ValidateCallback(Delegate callback)
		{
			// Only chains are rejected: a plain delegate has an invocation list of length 1, and
			// null passes so optional callbacks are allowed.
			if ((callback != null) && (callback.GetInvocationList().Length > 1))
			{
				throw (new NotSupportedException("SmartThreadPool doesn't support delegates chains"));
			}
		}
	}
}
