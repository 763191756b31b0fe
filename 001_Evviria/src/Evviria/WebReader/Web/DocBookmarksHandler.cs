/*
 * Accepts bookmark requests through ASP.NET's asynchronous handler pair. BeginProcessRequest first
 * stores ReaderApp.ViewHandler in application state. It then either ends the response with 503 and
 * returns null, or gives the context, callback and state to a new DocBookmarksHandlerAsync and
 * returns that object, whose own Begin and End methods carry the work. EndProcessRequest casts the
 * result back to that type to finish it.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Serves bookmark requests asynchronously and refuses them with 503 when the Bookmark bit is
    /// missing from Evviria_Features.
    /// </summary>
    public class DocBookmarksHandler : IHttpAsyncHandler, IReadOnlySessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, Object extraData)
        {
            context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
            // The feature is on only when the Bookmark bit is set in this integer; a missing
            // setting reads as 0, so bookmarks are then refused.
            int features = Config.GetValue<int>("Evviria_Features", 0);
            if ((features & EReaderPlugin.Bookmark) == 0)
            {
                Logger.Info("Bookmark feature has been disabled via configuration.");
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.ServiceUnavailable;
                context.Response.End();
                return null;
            }

            DocBookmarksHandlerAsync handler = new DocBookmarksHandlerAsync(context, callback, extraData);
            return handler.BeginProcessRequest();
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            DocBookmarksHandlerAsync handler = result as DocBookmarksHandlerAsync;
            if (handler == null)
            {
                throw new InvalidOperationException();
            }
            handler.EndProcessRequest();
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get { return false; }
        }
    }
}
