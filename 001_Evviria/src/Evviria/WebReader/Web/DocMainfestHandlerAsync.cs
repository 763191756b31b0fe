/*
 * Serves a document's manifest as JSON through an asynchronous HTTP handler. BeginProcessRequest
 * records the open date and asks the view handler for the manifest. OnDataReceived writes a fresh
 * result directly; for a cached one it first sends a password-verify request, and
 * PDFPasswordVerifyed writes the cached data. EndProcessRequest waits for whichever callback
 * completes the request, up to a configured timeout.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Evviria.WebReader.Common;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Web.ConversionClient;
using LitJson;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Summary description for DocMainfestHandlerAsync
    /// </summary>
    public class DocMainfestHandlerAsync : BaseAsyncHandler
    {
        /// <summary>
        /// Empty unless the form posts psd; sent with both the manifest and verify requests, and
        /// saved for the document once a manifest is returned.
        /// </summary>
        private string _pdfPassword;

        public DocMainfestHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            _pdfPassword = "";
        }

        #region Overrides

        /// <summary>
        /// Always returns true. A missing psd keeps the empty password. The value is trimmed before
        /// URL decoding, so " a%20b " becomes "a b" and keeps its inner space.
        /// </summary>
        protected override bool ParseQueryString()
        {
            if (_context.Request.Form["psd"] != null)
            {
                _pdfPassword = _context.Request.Form["psd"].ToString().Trim();
                _pdfPassword = _context.Server.UrlDecode(_pdfPassword);
            }
            return true;
        }

        #endregion

        #region IHttpAsyncHandler Members

        public override IAsyncResult BeginProcessRequest()
        {
            // On failure the handler returns itself without starting a retrieval, so neither
            // callback below runs.
            if (!PreProcess())
            {
                Logger.Info("Pre-process failed while requesting manifest information.");
                return this;
            }

            // The open date is stored before the manifest is requested, so it is recorded even
            // when retrieval later fails.
            ReaderAppWebContext.GetWebReaderStoreProvider().SetDocumentOpenDate(_currentDoc.DocumentID,
                DateTime.UtcNow);
            DocMainfestRequest req = new DocMainfestRequest(_currentDoc, 
                _pdfPassword, true, true);
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, req, true, false, this._createdTickCount,
                new AsyncCallback(this.OnDataReceived), null);

            return this;
        }

        /// <summary>
        /// Writes {"error":E,"status":S} with HTTP 200 and marks the response already expired and
        /// no-cache. For example, status 0 with code 3 gives {"error":3,"status":0}.
        /// </summary>
        private void SetErrorResponse(int serverState, int error)
        {
            string errorData = "{\"error\":" + error.ToString() +
                ",\"status\":" + serverState.ToString() + "}";

            _context.Response.ClearContent();
            _context.Response.Write(errorData);
            _context.Response.Expires = 0;
            _context.Response.CacheControl = "no-cache";
            _context.Response.ExpiresAbsolute = DateTime.Now.AddSeconds(-1);
            this.SetCompletion(200, false);
        }

        /// <summary>
        /// Builds the success JSON: error 0, docinfo as the UTF-8 text of the data, CanDownload as
        /// 1 or 0 from the Download right bit, and both show-page fields fixed at -1.
        /// </summary>
        private string ComposeResponseStream(byte[] responseData, DateTime? createdUtcTime)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter jsonWriter = new JsonWriter(sb);
            jsonWriter.WriteObjectStart();
            jsonWriter.WritePropertyName("error");
            jsonWriter.Write(0);
            jsonWriter.WritePropertyName("docinfo");
            jsonWriter.Write(Evviria.WebReader.Common.Utils.StringUtils.FromUtf8ByteArray(responseData));
            //CanDownload, [ ] DocRights Download
            bool canDownload = (_currentDoc.DocRights & Evviria.WebReader.Common.Intergration.DocumentRights.Download) != 0;
            
            jsonWriter.WritePropertyName("CanDownload");
            jsonWriter.Write(
                Evviria.WebReader.Common.Utils.DataTypeUtils.BoolToInt(canDownload));

            //For resume reading feature[2013.1.24,Only for 4.x]
            //GetDocInfo API. Start 
            //By default, startShowPage is -1 to indicate disabled, and 
            //the  client shouldn't do anything.
            jsonWriter.WritePropertyName("startShowPage");
            jsonWriter.Write(-1);
            jsonWriter.WritePropertyName("endShowPage");
            jsonWriter.Write(-1);

            //GetDocInfo API. End       
            if (createdUtcTime.HasValue)
            {
                // Written as DateTime ticks (100-nanosecond units), an integer rather than a date
                // string; only the cache path passes a time.
                jsonWriter.WritePropertyName("createdTime");
                jsonWriter.Write(createdUtcTime.Value.Ticks);
            }
            jsonWriter.WriteObjectEnd();
            return sb.ToString();
        }

        protected void OnDataReceived(IAsyncResult ar)
        {
            // EndGetData runs before the try, so an exception it throws is not handled by the
            // catch below.
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);

            try
            {
                if (result.Status == DataRetrievalStatus.Success)
                {
                    //request hit cache
                    if (result.IsRetrievedFromCache())
                    {
                        #region Get From Cache
                        // The cached manifest is sent, and the password remembered, only once
                        // the service has verified the password (PDFPasswordVerifyed).
                        ReaderApp.ViewHandler.BeginGetData(_currentDoc, new PDFPasswordVerifyRequest(_currentDoc, _pdfPassword),
                            false, false, 0, new AsyncCallback(this.PDFPasswordVerifyed), result);
                        return;
                        #endregion
                    }
                    else if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)//request not hit cache, and verify ok.
                    {
                        #region Verify PDF Password
                        // The fresh retrieval returned ERROR_SUCCESS with this password, so the
                        // password is stored for the document before the manifest is written.
                        ReaderAppWebContext.GetWebReaderStoreProvider().SetFilePassword(
                            _currentDoc.DocumentID, _pdfPassword);
                       
                        //create one session state accessor, the server side can get 
                        //the current document id from current session.
                        _context.Response.Write(
                            ComposeResponseStream(result.ConversionResponse.Data, null));

                        #endregion
                    }
                    else//error happended.
                    {
                        this.SetErrorResponse(0, (int)result.ConversionResponse.ErrorCode);
                        return;
                    }
                }
                else
                {
                    // A failed retrieval reports its status with error -1, while a conversion
                    // error above reports status 0 with the service's code.
                    SetErrorResponse((int)result.Status, -1);
                    return;
                }

                // Reached only from the fresh-success branch; every other branch has already
                // completed the request or handed it to the verify callback.
                this.SetCompletion(200, false);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", ex);
                this.SetCompletion(404, false);
            }
        }

        protected void PDFPasswordVerifyed(IAsyncResult ar)
        {
            try
            {
                // The original cached result travels in AsyncState from the verify call in
                // OnDataReceived; its cached bytes and creation time are what get returned.
                DataRetrievalResult originResult = ar.AsyncState as DataRetrievalResult;
                DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);

                if (result.Status == DataRetrievalStatus.Success 
                    && result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                {
                    _context.Response.Write(
                            ComposeResponseStream(originResult.DataFromCache, originResult.CacheCreatedUtcTime));

                    ReaderAppWebContext.GetWebReaderStoreProvider().SetFilePassword(
                        _currentDoc.DocumentID, _pdfPassword);
                    //create one session state accessor, the server side can get 
                    //the current document id from current session.
                    this.SetCompletion(200, false);
                }
                else
                {
                    // As in OnDataReceived: a failed retrieval reports error -1.
                    this.SetErrorResponse((int)result.Status, result.Status == DataRetrievalStatus.Success ? (int)result.ConversionResponse.ErrorCode : -1);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while verifying PDF password.", ex);
                this.SetCompletion(404, false);
            }
        }

        /// <summary>
        /// There's no need to extend the base class unless you have customized way to 
        /// wait for async method end.
        /// </summary>
        public override void EndProcessRequest()
        {
            this.CheckDisposed();

            // The 60000 fallback applies only when the setting cannot be read as an int; a stored
            // 0 would make WaitOne return at once.
            int timeout = Config.GetValue<int>("Evviria_AsyncRequestEndTimeout", 60000);
            try
            {
                // IsCompleted is checked first, so a finished request does not wait. On timeout
                // the request is completed with 404 and a TimeoutException is thrown to the
                // caller.
                if (!this.IsCompleted && !this.AsyncWaitHandle.WaitOne(timeout, false))
                {
                    this.SetCompletion(404, false);
                    throw new TimeoutException();
                }
            }
            finally
            {
                this.CleanLocalObjects();
            }
        }
        #endregion
    }
}
