using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Amib.Threading
{
	/// <summary>
	/// This exception is thrown when user call GetResult, but the action was canceled.
	/// </summary>
	[Serializable]
	public sealed class WorkItemCancelException : Exception
	{
		public WorkItemCancelException()
		{
		}

		public WorkItemCancelException(string message) : base(message)
		{
		}

		public WorkItemCancelException(string message, Exception e) : base(message, e)
		{
		}

		public WorkItemCancelException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}
	}

	/// <summary>
	/// Serializable exception types keep the (SerializationInfo, StreamingContext) constructor so
	/// they can cross app-domain or remoting boundaries.
	/// </summary>
	[Serializable]
	public sealed class WorkItemTimeoutException : Exception
	{
		public WorkItemTimeoutException()
		{
		}

		public WorkItemTimeoutException(string message) : base(message)
		{
		}

		public WorkItemTimeoutException(string message, Exception e) : base(message, e)
		{
		}

		public WorkItemTimeoutException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}
	}

	/// <summary>
	/// This exception is thrown when calling GetResults and the WorkItemsGroup has been canceled.
	/// The same exception is returned in WorkItemResult.GetResult() when the action was canceled.
	/// </summary>
	[Serializable]
	public sealed class WorkItemResultException : Exception
	{
		public WorkItemResultException()
		{
		}

		public WorkItemResultException(string message) : base(message)
		{
		}

		public WorkItemResultException(string message, Exception e) : base(message, e)
		{
		}


		public WorkItemResultException(SerializationInfo si, StreamingContext sc) : base(si, sc)
		{
		}
	}
}
