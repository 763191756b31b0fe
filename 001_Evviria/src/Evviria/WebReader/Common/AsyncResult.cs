/*
 * Carries the outcome of one operation through the IAsyncResult pattern. A producer calls one of
 * the SetCompleted overloads to store a result or an exception. That call flips IsCompleted,
 * signals any wait handle already handed out and then runs the callback. Consumers can poll
 * IsCompleted, block on the lazily created AsyncWaitHandle, or call WaitForCompletion, which
 * waits, disposes the object and returns the result or rethrows the stored exception. After
 * disposal, every member that calls ValidateNotDisposed throws ObjectDisposedException, so
 * WaitForCompletion is meant to be the last call.
 */
#region

using System;
using System.Threading;

#endregion

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// Class to wrap up result of conversion task
    /// </summary>
    /// <typeparam name="T">Class type</typeparam>
    public class AsyncResult<T> : IAsyncResult, IDisposable
    {
        readonly AsyncCallback _callback;
        volatile bool _completed;
        volatile bool _completedSynchronously;
        readonly object _state;
        volatile bool _disposed;
        Exception _exception;
        T _result;
        /// <summary>
        /// Stays null until AsyncWaitHandle is first read, so callers that only poll IsCompleted
        /// never allocate an event; Dispose closes it and sets it back to null.
        /// </summary>
        ManualResetEvent _waitHandle;

        public AsyncResult(AsyncCallback callback, object state)
            : this(callback, state, false)
        {
        }

        /// <summary>
        /// Passing completed as true marks the result both finished and synchronous from the start,
        /// so AsyncWaitHandle creates its event already signalled.
        /// </summary>
        public AsyncResult(AsyncCallback callback, object state, bool completed)
        {
            _callback = callback;
            _state = state;
            _waitHandle = null;
            _result = default(T);
            _exception = null;
            _completed = completed;
            _completedSynchronously = completed;
        }

        #region IAsyncResult Members

        public object AsyncState
        {
            get { return _state; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                ValidateNotDisposed();
                if (_waitHandle == null)
                {
                    // Created in the signalled state when the operation has already finished, so a
                    // caller that waits afterwards returns at once.
                    ManualResetEvent mre = new ManualResetEvent(_completed);
                    //注：CompareExchange<T>() 方法，比较两个T类的实例是否相等，如果相等，
                    //就把第一个参数替换成第二个参数，并再第一个参数中返回。如果不相等，
                    //就返回第一个参数。
                    if (Interlocked.CompareExchange(ref _waitHandle, mre, null) != null)
                    {
                        // Another thread published its event first; the spare one is closed and
                        // the published one is returned.
                        mre.Close();
                    }
                    else
                    {
                        // SetCompleted only signals a handle that already exists, so if it ran
                        // between the null check above and the publish, the new event would never
                        // be set; checking again here closes that gap.
                        if (_completed)
                        {
                            mre.Set();
                        }
                    }
                }
                return _waitHandle;
            }
        }

        public bool CompletedSynchronously
        {
            get { return _completedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return _completed; }
        }

        #endregion

        void ValidateNotDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException("AsyncResult disposed");
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed == false)
            {
                // A second Dispose call finds _disposed set and does nothing.
                WaitHandle wh = _waitHandle;
                if (wh != null)
                {
                    wh.Close();
                    _waitHandle = null;
                }
                if (disposing)
                {
                    GC.SuppressFinalize(this);
                }
                _disposed = true;
            }
        }

        #endregion

        public Exception Exception
        {
            get { return _exception; }
        }

        public T Result
        {
            get
            {
                // Reads the stored outcome without waiting; before completion it returns
                // default(T).
                if (_exception != null)
                {
                    throw _exception;
                }
                return _result;
            }
        }

        public IAsyncResult SetCompleted(Exception e)
        {
            ValidateNotDisposed();
            return SetCompleted(default(T), e, false);
        }

        public IAsyncResult SetCompleted(T result)
        {
            ValidateNotDisposed();
            return SetCompleted(result, null, false);
        }

        public IAsyncResult SetCompleted(T result, Exception e, bool completedSynchronously)
        {
            ValidateNotDisposed();
            // Only the first completion counts: later calls log a warning and return this, keeping
            // the earlier result or exception.
            if (_completed)
            {
                Logger.Warn("Method 'SetCompleted' can be called by only once.");
                return this;
            }

            if (e != null)
            {
                _exception = e;
            }
            // A null result is not stored, so _result keeps default(T).
            if (result != null)
            {
                _result = result;
            }
            // The flags are set before the event is signalled and the callback runs, so both a
            // woken waiter and the callback already see IsCompleted as true.
            _completed = true;
            _completedSynchronously = completedSynchronously;
            //注只有当_waitHandle存在时，才需要发出停止等待的信号。
            if (_waitHandle != null)
            {
                //发出终止线程执行的信号。
                _waitHandle.Set();
            }
            //Notify异步操作结束时如何处理结果。
            if (_callback != null)
            {
                try
                {
                    //当异步操作结束时，执行回调函数进行异步操作结果的处理。
                    _callback(this);
                }
                catch (InvalidOperationException)
                {
                    // An InvalidOperationException from the callback passes through unchanged; any
                    // other exception is logged and wrapped in one, so a failing callback reaches
                    // callers of SetCompleted only as this type.
                    throw;
                }
                catch (Exception cbException)
                {
                    Logger.Error("Asynchronous callback of AsyncResult threw an exception.", cbException);
                    throw new InvalidOperationException("Asynchronous callback of AsyncResult threw an exception",
                                                             cbException);
                }
            }

            return this;
        }


        /// <summary>
        /// This method is typically the last method called on the AsyncResult object because it returns
        /// the method’s computed value (or re-throws the exception that occurred) and it frees up 
        /// resources.
        /// </summary>
        /// <returns>T</returns>
        public T WaitForCompletion()
        {
            ValidateNotDisposed();
            //如果操作没有结束，停留在这里等待。
            if (!IsCompleted)
            {
                // The wait handle is only created while the operation is still running, so waiting
                // on a finished result never allocates an event.
                AsyncWaitHandle.WaitOne();
            }

            // The outcome is copied before Dispose so it can still be returned or rethrown
            // afterwards; a later call to WaitForCompletion or AsyncWaitHandle throws
            // ObjectDisposedException.
            Exception e = _exception;
            T r = _result;
            Dispose();

            if (e != null)
            {
                throw e;            // Operation completed, but an exception was thrown
            }

            return r;               // Operation sucessfully completed and no exception was thrown
        }
    }
}
