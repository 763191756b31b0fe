/*
 * Async HTTP handler for document manifest requests. On each request it puts ReaderApp.ViewHandler
 * into application state under ViewHandler and hands the work to a DocMainfestHandlerAsync object,
 * which serves as the IAsyncResult returned to ASP.NET. EndProcessRequest finishes that same
 * object, and the synchronous ProcessRequest always throws, so only the Begin/End path is usable.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Evviria.WebReader.Web.ConversionClient;


namespace Evviria.WebReader.Web
{
    public class DocMainfestHandler : IHttpAsyncHandler, IRequiresSessionState
    {
        public DocMainfestHandler()
        {
        }

        #region IHttpAsyncHandler Members

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
        {
            context.Application["ViewHandler"] = ReaderApp.ViewHandler;
            DocMainfestHandlerAsync async = new DocMainfestHandlerAsync(context, callback, extraData);
            return async.BeginProcessRequest();
        }

        #endregion

        #region IHttpHandler Members

        public void EndProcessRequest(IAsyncResult result)
        {
            // Any IAsyncResult not created by BeginProcessRequest is rejected with
            // InvalidOperationException.
            DocMainfestHandlerAsync async = result as DocMainfestHandlerAsync;
            if (async == null)
            {
                throw new InvalidOperationException();
            }
            async.EndProcessRequest();
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get
            {
                // False, so ASP.NET does not reuse an instance across requests.
                return false;
            }
        }

        #endregion

    }
}
