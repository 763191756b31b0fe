/*
 * Thin static wrappers that forward straight to the WaitHandle wait methods, passing timeouts and
 * the exitContext flag through unchanged and returning the framework's results as they come.
 */
using System.Threading;

namespace Amib.Threading.Internal
{
    internal static class STPEventWaitHandle 
    {
        /// <summary>
        /// Equals Timeout.Infinite, which is -1, so it means wait forever; it differs from
        /// WaitHandle.WaitTimeout, the value WaitAny returns when a timed wait expires.
        /// </summary>
        public const int WaitTimeout = Timeout.Infinite;

        internal static bool WaitAll(WaitHandle[] waitHandles, int millisecondsTimeout, bool exitContext)
        {
            return WaitHandle.WaitAll(waitHandles, millisecondsTimeout, exitContext);
        }

        internal static int WaitAny(WaitHandle[] waitHandles)
        {
            return WaitHandle.WaitAny(waitHandles);
        }

        /// <summary>
        /// Returns the index of the signalled handle, or WaitHandle.WaitTimeout if none is
        /// signalled before the timeout ends.
        /// </summary>
        internal static int WaitAny(WaitHandle[] waitHandles, int millisecondsTimeout, bool exitContext)
        {
            return WaitHandle.WaitAny(waitHandles, millisecondsTimeout, exitContext);
        }

        internal static bool WaitOne(WaitHandle waitHandle, int millisecondsTimeout, bool exitContext)
        {
            return waitHandle.WaitOne(millisecondsTimeout, exitContext);
        }
    }
}
