/*
 * Serves a source document as a download through an asynchronous handler built on
 * BaseAsyncHandler. BeginProcessRequest marks the request complete at once with code 404 and
 * returns the handler itself as the IAsyncResult. OnDataReceived takes a finished retrieval result
 * and writes either the document bytes with attachment headers or a small JSON error before
 * completing. EndProcessRequest blocks on the wait handle until completion or a configured
 * timeout.
 */
using System;
using System.Web;
using System.Text;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Web
{
	/// <summary>
	/// sourceDocHandler async version
	/// </summary>
    public class SourceDocHandlerAsync : BaseAsyncHandler    
    {        
        /// <summary>
        /// constructor
        /// </summary>        
        public SourceDocHandlerAsync(HttpContext context, AsyncCallback callback, object state): base(context, callback, state)
        {            
        }
        
        /// <summary>
        /// Prepare client request data.
        /// </summary>        
        protected override bool ParseQueryString()
        {
            // No parameters are read; returning true reports the parse as successful.
            return true;
        }
        
        /// <summary>
        /// Starts this async handler.
        /// </summary>        
        public override IAsyncResult BeginProcessRequest()
        {
            SetCompletion(404, false);
            return this;
        }

        private void SetErrorResponse(int serverState, int error)
        {
            // Builds the body as JSON, e.g. serverState 2 and error 7 give {"error":7,"status":2};
            // it replaces any buffered content and goes out with code 200, so the error is only
            // visible in the body.
            string res = "{\"error\":" + error.ToString() + ",\"status\":" + serverState.ToString() + "}";
            this._context.Response.ClearContent();
            this._context.Response.Write(res);
            SetCompletion(200, false);
        }

        /// <summary>
        /// Evoked when async work is done, such as receiving data package from AD.
        /// </summary>        
        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            // Only an AsyncResult of DataRetrievalResult can supply the result; any other
            // IAsyncResult throws InvalidOperationException before anything is written.
            if (ar as AsyncResult<ConversionClient.DataRetrievalResult> == null)
            {
                throw new InvalidOperationException();
            }

            ConversionClient.DataRetrievalResult result = ((AsyncResult<ConversionClient.DataRetrievalResult>)ar).WaitForCompletion();
            
            try
            {
                if (result.Status == ConversionClient.DataRetrievalStatus.Success)
                {
                    this._context.Response.ContentEncoding = Encoding.UTF8;
                    this._context.Response.ContentType = "application/octet-stream";

                    // A missing user agent becomes empty so Contains cannot throw; MSIE agents get
                    // the name through StringUtils.FileNameToHexString, others the raw name in
                    // quotes.
                    string userAgent = this._context.Request.UserAgent ?? "";
                    if (userAgent.Contains("MSIE") || userAgent.Contains("msie"))
                    {
                        this._context.Response.AddHeader("Content-Disposition", "attachment;filename=" + StringUtils.FileNameToHexString(this._currentDoc.FileName));
                    }
                    else
                    {
                        //FireFox, Google Chrome, Safari
                        this._context.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + this._currentDoc.FileName + "\"");   
                    }

                    // Cached bytes come first; otherwise conversion data is written only for
                    // ERROR_SUCCESS, and any other code becomes a JSON error.
                    if (result.IsRetrievedFromCache())
                    {
                        this._context.Response.BinaryWrite(result.DataFromCache); 
                    }
                    else if (result.ConversionResponse.ErrorCode == Conversion.Framework.FXPDFError.ERROR_SUCCESS)
                    {
                        this._context.Response.BinaryWrite(result.ConversionResponse.Data);
                    }
                    else
                    {
                        SetErrorResponse((int)ConversionClient.DataRetrievalStatus.Success, (int)result.ConversionResponse.ErrorCode);
                        // Returning here keeps SetCompletion(200) from running again after
                        // SetErrorResponse already completed the request.
                        return;
                    }
                }
                else
                {
                    SetErrorResponse((int)result.Status, -1);
                    return;
                }

                SetCompletion(200, false);
            }
            catch (Exception ex)
            {
				// Any failure while writing is logged and the request completes with code 404.
				Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", ex);
                SetCompletion(404, false);
            }
        }       

        /// <summary>
        /// Wait async work until is completed.
        /// </summary>
        public override void EndProcessRequest()
        {
            CheckDisposed();
            // Wait limit in milliseconds from the Evviria_AsyncRequestEndTimeout setting, or 60000
            // when it is not set.
            int timeoutValue = Config.GetValue<int>("Evviria_AsyncRequestEndTimeout", 60000);

            if (!this.IsCompleted)
            {
                if (AsyncWaitHandle.WaitOne(timeoutValue, false))
                {
                    return;
                }
                else
                {
                    // On timeout the request is marked complete with 404 and TimeoutException is
                    // thrown to the caller.
                    this.SetCompletion(404, false);
                    throw new System.TimeoutException();
                }
            }
        }
   
    }
}
