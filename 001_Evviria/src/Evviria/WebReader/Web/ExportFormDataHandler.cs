/*
 * Async ASP.NET handler for exporting form data. Each request first stores the reader's view
 * handler in application state and then checks the "Evviria_Features" bit flags. It answers 503
 * when the Form bit is off. Otherwise it hands the request to an ExportFormDataHandlerAsync, which
 * serves as the IAsyncResult that EndProcessRequest later casts back to finish the work.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Evviria.WebReader.Common;

namespace Evviria.WebReader.Web
{
   public class ExportFormDataHandler : IHttpAsyncHandler, IReadOnlySessionState, IRequiresSessionState
   {
      public void ProcessRequest(HttpContext context)
      {
         // This method no need to be implemented
         // because of IsReusable is set to false
         throw new InvalidOperationException();
      }

      public bool IsReusable
      {
         get { return false; }
      }

      public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
      {
         context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
         // A missing setting defaults to 0, which has every feature bit clear, so form export
         // stays off until it is configured.
         int featureConfig = Config.GetValue<int>("Evviria_Features", 0);
         if ((featureConfig & EReaderPlugin.Form) == 0)
         {
            Logger.Info("Form feature has been disabled via configuration.");
            context.Response.StatusCode = 503;  // service unavailable
            context.Response.End();
            return null; // dissallow this request
         }
          
     
         var handler = new ExportFormDataHandlerAsync(context, callback, extraData);
         return handler.BeginProcessRequest();
      }

      public void EndProcessRequest(IAsyncResult result)
      {
         // Only the object returned by BeginProcessRequest is accepted; any other IAsyncResult
         // throws.
         var handler = result as ExportFormDataHandlerAsync;
         if (handler == null)
         {
            throw new InvalidOperationException();
         }

         handler.EndProcessRequest();
      }
   }
}
