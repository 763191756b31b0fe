/*
 * Serves one form page's background image without holding the request thread. BeginProcessRequest
 * checks the request with PreProcess, looks up the document's password and starts a retrieval on
 * the shared ReaderApp.ViewHandler, with OnDataReceived as its callback. OnDataReceived writes the
 * image or a status code and calls SetCompletion. EndProcessRequest waits for that completion and
 * then releases the handler's local objects.
 */
using System;
using System.Web;
using Evviria.WebReader.Common;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Web.ConversionClient;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Returns the background image of a form page ("page" query value) as PNG. The form parse
    /// that makes it also caches the page's form XML, and the other way round.
    /// </summary>
    public class FormWidgetBgIMGHandlerAsync : BaseAsyncHandler
    {
        private int _pageIndex;
        private string _pdfPassword;

        public FormWidgetBgIMGHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            _pageIndex = -1;
            _pdfPassword = "";
        }

        protected override bool ParseQueryString()
        {
            base.ParseQueryString();

            // A missing page value refuses the request. With page=abc, TryParse returns false and
            // leaves _pageIndex at 0; with page=3 it sets 3.
            if (Context.Request["page"] == null)
            {
                return false;
            }
            return int.TryParse(Context.Request["page"].ToString().Trim(), out _pageIndex);
        }

        public override IAsyncResult BeginProcessRequest()
        {
            if (!PreProcess())
            {
                Logger.Info("Pre-process failed while requesting form widget background image.");
                return this;
            }

            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            // A null password, as opposed to an empty one, marks a request the store does not
            // authorize, and it is answered with 404.
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in FormWidgetBgIMGHandlerAsync class.");
                SetCompletion(404, false);
                return this;
            }

            FormParseRequest request = new FormParseRequest(_currentDoc, _pageIndex, "page.png", _pdfPassword, true);
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, request, true, request.AddToCache, _createdTickCount, OnDataReceived, null);
            return this;
        }

        /// <summary>
        /// In-progress, busy and timed-out retrievals answer 202 so the client asks again; any
        /// other failure answers 404.
        /// </summary>
        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);
            try
            {
                byte[] imgData = null;
                // A cache hit gives the cached bytes; otherwise the conversion must report
                // ERROR_SUCCESS. A Success status with a failed conversion therefore leaves
                // imgData null and ends in 404.
                if (result.Status == DataRetrievalStatus.Success)
                {
                    if (result.IsRetrievedFromCache())
                    {
                        imgData = result.DataFromCache;
                    }
                    else if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                    {
                        imgData = result.ConversionResponse.Data;
                    }
                }

                if (imgData == null)
                {
                    bool busy = result.Status == DataRetrievalStatus.InProgress ||
                                result.Status == DataRetrievalStatus.ServiceBusy ||
                                result.Status == DataRetrievalStatus.Timerout;
                    // no-cache keeps a cache from reusing the 202 or 404, so the client's retry
                    // reaches the server.
                    _context.Response.CacheControl = "no-cache";
                    SetCompletion(busy ? 202 : 404, false);
                    return;
                }

                _context.Response.ContentType = "image/png";
                // HttpResponse.Expires counts minutes, so the image may be cached for 20 minutes.
                _context.Response.Expires = 20;
                _context.Response.BinaryWrite(imgData);
                SetCompletion(200, false);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", ex);
                SetCompletion(404, false);
            }
        }

        public override void EndProcessRequest()
        {
            CheckDisposed();

            // The timeout is in milliseconds, 60000 by default. A request that has already
            // completed skips the wait. A wait that runs out sets 404 and throws. The finally
            // block releases local objects on both paths.
            int waitTimeout = Config.GetValue<int>("Evviria_AsyncRequestEndTimeout", 60 * 1000);
            try
            {
                if (!IsCompleted && !AsyncWaitHandle.WaitOne(waitTimeout, false))
                {
                    SetCompletion(404, false);
                    throw new TimeoutException();
                }
            }
            finally
            {
                CleanLocalObjects();
            }
        }
    }
}
