/*
 * Asynchronous HTTP handler for annotation requests. Each request first puts the reader
 * application's ViewHandler into application state, before the feature check, and the real work is
 * then handed to a new DocAnnotsHandlerAsync. That object is also the IAsyncResult passed back in
 * EndProcessRequest. The synchronous ProcessRequest path is not supported, and session state is
 * only read.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Serves annotation requests asynchronously and refuses them with 503 when the Annot bit is
    /// missing from Evviria_Features, which defaults to 0.
    /// </summary>
    public class DocAnnotsHandler : IHttpAsyncHandler, IReadOnlySessionState
    {
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, Object extraData)
        {
            context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
            int features = Config.GetValue<int>("Evviria_Features", 0);
            if ((features & EReaderPlugin.Annot) == 0)
            {
                Logger.Info("Annotation feature has been disabled via configuration.");
                context.Response.StatusCode = (int)System.Net.HttpStatusCode.ServiceUnavailable;
                context.Response.End();
                return null;
            }
            
            DocAnnotsHandlerAsync handler = new DocAnnotsHandlerAsync(context, callback, extraData);
            return handler.BeginProcessRequest();
        }
        
        public void EndProcessRequest(IAsyncResult result)
        {
            // Only a result created by BeginProcessRequest can be finished; null or any other
            // IAsyncResult throws InvalidOperationException.
            DocAnnotsHandlerAsync handler = result as DocAnnotsHandlerAsync;
            if (handler == null)
            {
                throw new InvalidOperationException();
            }
            else
            {
                handler.EndProcessRequest();
            }
        }

        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            // False, so ASP.NET creates a new handler for each request.
            get { return false; }
        }
    }
}
