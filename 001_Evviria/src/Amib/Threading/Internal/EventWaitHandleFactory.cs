using System.Threading;

namespace Amib.Threading.Internal
{
	/// <summary>
	/// Summary description for EventWaitHandleFactory.
	/// </summary>
	public static class EventWaitHandleFactory
	{
		/// <summary>
		/// Create a new AutoResetEvent object
		/// </summary>
		/// <returns>Returns a new AutoResetEvent object</returns>
		public static AutoResetEvent CreateAutoResetEvent()
		{
			// Starts unsignaled, so the first WaitOne blocks until Set, and each Set releases one
			// waiter before resetting.
			return new AutoResetEvent(false);
		}

		/// <summary>
		/// Create a new ManualResetEvent object
		/// </summary>
		/// <returns>Returns a new ManualResetEvent object</returns>
		public static ManualResetEvent CreateManualResetEvent(bool initialState)
		{
			return new ManualResetEvent(initialState);
		}
	}
}
