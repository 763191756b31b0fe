/*
 * Serves these requests only through ASP.NET's asynchronous pipeline, and only when the Form bit
 * is set in the "Evviria_Features" setting. When the bit is clear, the request ends with status
 * 503. Otherwise a FormWidgetBgIMGHandlerAsync is built from the context and callback, and that
 * object does the work between BeginProcessRequest and EndProcessRequest.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web
{
    public class FormWidgetBgIMGHandler : IHttpAsyncHandler, IReadOnlySessionState
    {
        #region No async methods.

        public void ProcessRequest(HttpContext context)
        {
            // ASP.NET calls BeginProcessRequest and EndProcessRequest on an IHttpAsyncHandler, so
            // this synchronous entry point is never meant to run.
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get { return false; }
        }
        #endregion

        #region Async Methods
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
        {
            // Runs before the feature check, so application state gets the view handler even when
            // the request is refused.
            context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
            int nFeature = Config.GetValue("Evviria_Features", 0);
            // A missing "Evviria_Features" setting reads as 0, which disables every feature,
            // including Form.
            bool bFormEnabled = (nFeature & EReaderPlugin.Form) != 0;
            if (!bFormEnabled)
            {
                Logger.Info("Form feature has disabled via configuration.");

                context.Response.StatusCode = 503;
                context.Response.End();
                return null;
            }

            FormWidgetBgIMGHandlerAsync async = new FormWidgetBgIMGHandlerAsync(context, callback, extraData);
            return async.BeginProcessRequest();
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            // Only the object returned by BeginProcessRequest can be ended here; any other
            // IAsyncResult throws.
            FormWidgetBgIMGHandlerAsync async = result as FormWidgetBgIMGHandlerAsync;
            if (async == null)
            {
                throw new InvalidOperationException();
            }

            async.EndProcessRequest();
        }
        #endregion
    }
}
