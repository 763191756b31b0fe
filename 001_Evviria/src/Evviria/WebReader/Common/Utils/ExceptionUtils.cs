using System;
using System.ServiceModel;
using System.Net.Sockets;

namespace Evviria.WebReader.Common.Utils
{
    /// <summary>
    /// Utility functions to assist in exception handling and logging. Based on ExceptionUtility class from Microsoft Patterns and Practices.
    /// </summary>
    public static class ExceptionUtils
    {
        /// <summary>
        /// Is this exception worthy of attempting to clean up and wrap things
        /// up?  Exceptions that indicate fatal conditions, stack and memory exhaustion,
        /// OutOfMemoryException, etc. are not good candidates and we should just fall
        /// through.  Known exceptions will be handled by specific catch clauses
        /// and will never be passed to this routine ... but just in case.
        /// </summary>
        public static bool IsFatalException(Exception ex)
        {
            /* List of Exceptions not handled
                OutOfMemoryException()
                StackOverflowException()
                ThreadAbortException()
                ExecutionEngineException()
                SystemException...suceptible  see system exceptions note below
                AppDomainUnloadedException
                AccessViolationException
                BadImageFormatException
                SecurityException
                SEHException
                MissingMethodException
             */

            return (
                IsProcessCritical(ex) ||
                ex is BadImageFormatException ||
                ex is MissingMethodException);

        }

        /// <summary>
        /// Is this exception one that would mean we are in an inconsistent
        /// state and that we shouldn't execute more code?
        /// </summary>
        public static bool IsProcessCritical(Exception ex)
        {
            /* List of Exceptions not handled
                OutOfMemoryException()
                StackOverflowException()
                ThreadAbortException()
                ExecutionEngineException()
                SystemException...suceptible  see system exceptions note below
                AppDomainUnloadedException
                AccessViolationException
                SecurityException
                SEHException
             */
            return (
                    ex is AccessViolationException ||
                    ex is AppDomainUnloadedException ||
                    ex is ExecutionEngineException ||
                    ex is OutOfMemoryException ||
                    ex is StackOverflowException ||
                    ex is System.Security.SecurityException ||
                    ex is System.Runtime.InteropServices.SEHException ||
                    ex is System.Threading.ThreadAbortException);
        }

        // Note on SystemExceptions
        // Runtime-generated SystemExceptions would not pass an explicit
        // check for fatal exceptions.  This includes        
        // ArrayTypeMismatchException
        // ExecutionEngineException
        // IndexOutOfRangeException
        // InvalidCastException
        // NullReferenceException
        // OutOfMemoryException
        // StackOverflowException
        // TypeInitializationException


        // Tells whether the exception is a communication failure, a timeout or a disposed object
        // raised while calling a WCF service.
        public static bool IsCommunicationException(Exception e)
        {
            // The checks use "is", so derived types also count. That includes FaultException and
            // EndpointNotFoundException, which derive from CommunicationException, so service
            // faults are treated like transport failures.
            return e is CommunicationException ||
                e is TimeoutException ||
                e is ObjectDisposedException;
        }
    }
}
