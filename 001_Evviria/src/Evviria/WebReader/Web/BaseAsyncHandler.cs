using System;
using System.Web;
using System.Threading;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// This class is inherited from the IAsycResult interface with information about the status of an asynchronous operation.
    /// </summary>
    public class BaseAsyncHandler : IAsyncResult, IDisposable
    {
        #region IAsyncResult members properties
        public object AsyncState
        {
            get { return _asyncState; }
        }

        public WaitHandle AsyncWaitHandle
        {
            get
            {
                // After Dispose the handle is gone, so asking for it throws instead of returning a
                // closed handle.
                if (_isDisposed) throw new InvalidOperationException();

                // The handle is created only when first requested, using a double-checked lock, so
                // callers that never wait never allocate an event.
                if (_asyncWaitHandle == null)
                    lock (_lock)
                    {
                        if (_asyncWaitHandle == null)
                            _asyncWaitHandle = new ManualResetEvent(false);

                        // If completion happened before the handle existed, it is signalled at
                        // once so a late waiter does not block forever.
                        if (_isCompleted) _asyncWaitHandle.Set();
                    }

                return _asyncWaitHandle;
            }
        }

        public bool CompletedSynchronously
        {
            get { return _completedSynchronously; }
        }

        public bool IsCompleted
        {
            get { return _isCompleted; }
        }
        #endregion

        #region IDispose members properties
        /// <summary>
        /// Release the resource used by the current instance.
        /// Override this method but remeber calling the base.Dispose() at last in the creived version.
        /// </summary>
        public virtual void Dispose()
        {
            DoDispose();
        }

        /// <summary>
        /// This method cannot be overrided by the deriving classes.
        /// </summary>
        private void DoDispose()
        {
            // This guard makes Dispose idempotent. A second call does nothing.
            if (!_isDisposed)
            {
                _isDisposed = true;
                // Disposing also marks the operation completed, so IsCompleted is true afterwards
                // even without SetCompletion.
                _isCompleted = true;

                WaitHandle wh = _asyncWaitHandle;
                if (wh != null)
                {
                    // The field is cleared after Close so later checks treat the handle as absent.
                    wh.Close();
                    _asyncWaitHandle = null;
                }
            }
        }
        #endregion

        #region Protected properties
        protected HttpContext Context
        {
            get { return _context; }
        }
        #endregion

        #region CTOR
        /// <summary>
        /// Every handler instance stores the view handler in application state under "Librarian",
        /// overwriting any previous value.
        /// </summary>
        public BaseAsyncHandler(HttpContext context, AsyncCallback callback, object state) : base()
        {
            //Cache librarian module
            context.Application["Librarian"] = Web.ConversionClient.ReaderApp.ViewHandler;

            //Set members fields.
            this._asyncCallback = callback;
            this._asyncState = state;
            this._asyncWaitHandle = null;
            this._isCompleted = false;
            this._completedSynchronously = false;
            this._lock = new object();
            this._context = context;
            this._currentDoc = null;
            this._currentUser = null;
            this._createdTickCount = 0;
        }
        #endregion

        #region Fields
        protected AsyncCallback _asyncCallback;
        protected object _asyncState;
        protected ManualResetEvent _asyncWaitHandle;
        protected bool _completedSynchronously;
        protected bool _isCompleted;
        protected object _lock;
        protected long _createdTickCount;
        protected bool _isDisposed;

        /// <summary>
        /// The server context for current request.
        /// </summary>
        protected HttpContext _context;
        protected BaseDocument _currentDoc;
        protected BaseUser _currentUser;
        #endregion

        #region Protected method
        /// <summary>
        /// Clear the local fields after all the response data were output by this instance.
        /// This method should not be called if the async status is not completed.
        /// </summary>
        protected void CleanLocalObjects()
        {
            // The references are released so the finished handler no longer keeps the request,
            // document or user alive.
            this._currentDoc = null;
            this._asyncCallback = null;
            this._context = null;
            this._currentUser = null;
        }

        /// <summary>
        /// Set the status of the request.
        /// </summary>
        /// <param name="statusCode">The status represented by integer.</param>
        protected void SetCompletion(int statusCode, bool completedSynchronously)
        {
            // The status code is not changed when a redirect is already under way.
            if (!_context.Response.IsRequestBeingRedirected)
                _context.Response.StatusCode = statusCode;
            _completedSynchronously = completedSynchronously;
            _isCompleted = true;
            // Waiters are released and the callback runs before Dispose closes the handle.
            // Reversing this order would close the handle under them.
            if (_asyncWaitHandle != null) _asyncWaitHandle.Set();
            if (_asyncCallback != null) _asyncCallback.Invoke(this);

            Dispose();
        }
        #endregion

        #region Public methods
        public virtual IAsyncResult BeginProcessRequest()
        {
            return null;
        }

        public virtual void EndProcessRequest()
        {
        }

        protected virtual bool ParseQueryString()
        {
            if (_context.Request["ct"] != null)
            {
                try
                {
                    // An unparsable "ct" is ignored and the tick count stays 0. This method
                    // therefore always returns true.
                    _createdTickCount = long.Parse(_context.Request["ct"].ToString().Trim());
                }
                catch (Exception)
                {
                }
            }
            return true;
        }

        protected virtual void CheckDisposed()
        {
            if (_isDisposed) throw new InvalidOperationException();
        }

        /// <summary>
        /// Check the current document and user.
        /// </summary>
        /// <returns>True if the check is successful; false otherwise.</returns>
        protected virtual bool PreProcess()
        {
            CheckDisposed();

            //Parse the query stirng.
            if (!ParseQueryString())
            {
                // Every failure in this method answers 404, so a missing document, missing user
                // and missing read right all look the same to the client.
                this.SetCompletion(404, false);
                return false;
            }

            //The current doucment must be not empty when passing the AuthenticationModel.
            _currentDoc = ReaderAppContext.DocStore.GetDocument(_context);
            if (_currentDoc == null)
            {
                this.SetCompletion(404, false);
                return false;
            }

            //The current user must be not empty when passing the AuthenticationModel.
            _currentUser = ReaderAppContext.UserStore.GetUser(_context);
            if (_currentUser == null)
            {
                this.SetCompletion(404, false);
                return false;
            }

            // A failure while attaching the user is treated like any other failed check.
            try
            {
                _currentDoc.SetUser(_currentUser);
            }
            catch (Exception)
            {
                this.SetCompletion(404, false);
                return false;
            }

            // DocRights is read only after SetUser has attached the user. Without the Read flag
            // the request is rejected.
            if ((_currentDoc.DocRights & DocumentRights.Read) == 0)
            {
                this.SetCompletion(404, false);
                return false;
            }

            //Without checking, the data should be prepared for access.
            return true;
        }
        #endregion
    }
}
