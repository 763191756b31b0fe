/*
 * Gates form-data requests on the Form bit of the Evviria_Features setting. Enabled requests go to
 * FormXmlHandlerAsync, and disabled ones end with status 503. Only the asynchronous path serves
 * requests; the synchronous ProcessRequest always throws.
 */
using System;
using System.Web;
using Evviria.WebReader.Common;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Web.ConversionClient;
using System.Web.SessionState;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Handles form data requests when the form feature is enabled.
    /// </summary>
    public class FormXmlHandler: IHttpAsyncHandler, IReadOnlySessionState, IRequiresSessionState
    {
        /// <summary>
        /// You will never invoke this method;
        /// </summary>
        /// <param name="context"></param>
        public void ProcessRequest(HttpContext context)
        {
            throw new InvalidOperationException();
        }

        public bool IsReusable
        {
            get { return false; }
        }

        /// <summary>
        /// The view handler is put into application state before the feature check, so it is set
        /// even for requests that are then rejected.
        /// </summary>
        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
        {
            context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
            int features = Config.GetValue<int>("Evviria_Features", 0);
            if ((features & EReaderPlugin.Form) == 0)
            {
                Logger.Info("Form Feature disabled via configuration.");
                context.Response.StatusCode = 503; //503 Service Unavailable
                context.Response.End();
                return null;
            }

            FormXmlHandlerAsync handler = new FormXmlHandlerAsync(context, callback, extraData);
            return handler.BeginProcessRequest();
        }

        public void EndProcessRequest(IAsyncResult result)
        {
            // Accepts only results produced by FormXmlHandlerAsync; any other result, including
            // null, throws InvalidOperationException.
            FormXmlHandlerAsync handler = result as FormXmlHandlerAsync;
            if (null == handler)
                throw new InvalidOperationException();

            handler.EndProcessRequest();
        }
    }
}
