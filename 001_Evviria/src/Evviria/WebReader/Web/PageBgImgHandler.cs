using System;
using System.Web;
using System.Web.SessionState;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// A handler to get page background image
    /// </summary>
    public class PageBgImgHandler : IHttpAsyncHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// Creates a new async worker for every request; the worker itself is the IAsyncResult
        /// handed back to ASP.NET.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
        {
            var handler = new PageBGImgHandlerAsync(context, callback, extraData);
            return handler.BeginProcessRequest();
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            // Only the object returned by BeginProcessRequest is accepted; any other IAsyncResult
            // throws.
            var handler = result as PageBGImgHandlerAsync;
            if (handler == null)
            {
                throw new InvalidOperationException();
            }

            handler.EndProcessRequest();
        }

        /// <summary>
        /// This method no need to be implemented
        /// because of IsReusable is set to false
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            // This method no need to be implemented
            // because of IsReusable is set to false
            throw new InvalidOperationException();
        }

        /// <summary>
        /// False means ASP.NET creates a new handler instance per request.
        /// </summary>
        public bool IsReusable
        {
            get { return false; }
        }
    }
}
