/*
 * An ASP.NET asynchronous handler that hands each request to a new SourceDocHandlerAsync, which
 * also serves as the IAsyncResult. EndProcessRequest casts the result back and finishes on that
 * same object. The synchronous ProcessRequest is not supported, and the handler is not reusable.
 */
using Evviria.WebReader.Common.Utils;
using System;
using System.Web;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// IReadOnlySessionState gives the request read-only access to session state.
    /// </summary>
    public class SourceDocHandler : IHttpAsyncHandler, System.Web.SessionState.IRequiresSessionState, System.Web.SessionState.IReadOnlySessionState
    {
        #region IHttpAsyncHandler Members

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
        {
            SourceDocHandlerAsync asyncHanlder = new SourceDocHandlerAsync(context, callback, extraData);
            // The async object both runs the request and is returned as the IAsyncResult that
            // ASP.NET passes back to EndProcessRequest.
            return asyncHanlder.BeginProcessRequest();
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            // A result not created by BeginProcessRequest fails the cast and throws
            // InvalidOperationException.
            SourceDocHandlerAsync asyncHanlder = result as SourceDocHandlerAsync;
            if (asyncHanlder == null)
            {
                throw new InvalidOperationException();
            }
            asyncHanlder.EndProcessRequest();
        }

        #endregion

        public void ProcessRequest(HttpContext context)
        {
            // ASP.NET drives async handlers through Begin/End, so this synchronous entry point
            // always throws.
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
