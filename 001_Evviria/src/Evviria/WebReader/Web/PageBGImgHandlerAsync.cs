/*
 * An asynchronous handler that renders one PDF page as a PNG, at a numeric zoom or as a thumbnail,
 * optionally watermarks it, and supports client caching through ETags. ParseQueryString reads
 * page, zoom and the form flag. BeginProcessRequest checks the PDF password and loads the
 * watermark settings, which decide whether the client may cache. It builds a CreateBGImgRequest
 * whose query string becomes the ETag and answers 304 when If-None-Match matches; otherwise it
 * starts retrieval. OnDataReceived writes the image or maps the failure to 202 or 404.
 */
using System;
using System.Web;
using Evviria.WebReader.Web.ConversionClient;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Common;
using Evviria.WebReader.Web;


namespace Evviria.WebReader.Web
{
    public class PageBGImgHandlerAsync : BaseAsyncHandler
    {
        /// <summary>
        /// The page index stays -1 until a valid integer "page" parameter is parsed; no range check
        /// is done here.
        /// </summary>
        private int _pageIndex;
        private float _zoom;
        /// <summary>
        /// Cleared when form=true, so the page image is rendered without form widgets.
        /// </summary>
        private bool _isDrawWidget;
        private bool _isThumb;
        private string _pdfPassword;
        /// <summary>
        /// False when the watermark settings say the image must not be cached; the ETag then
        /// becomes unique per request.
        /// </summary>
        private bool _cacheToClient;
        private string _Etag;
        private WatermarkInfo _wmkInfo;

        public PageBGImgHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            _pageIndex = -1;
            _zoom = -1;
            _isDrawWidget = true;
            _isThumb = false;
            _pdfPassword = "";
            _Etag = "";
            _cacheToClient = true;
            _wmkInfo = null;
        }

        protected override bool ParseQueryString()
        {
            base.ParseQueryString();
            string pageIndex = "";
            string zoom = "";
            if (Context.Request["page"] != null)
            {
                pageIndex = Context.Request["page"].ToString().Trim();
            }
            else
            {
                return false;
            }
            if (Context.Request["zoom"] != null)
            {
                zoom = Context.Request["zoom"].ToString().Trim();
            }
            else
            {
                return false;
            }

            // A non-integer page rejects the request.
            if (!int.TryParse(pageIndex, out _pageIndex))
            {
                return false;
            }
            // "thumb", in any letter case, gives zoom -1 with the thumbnail flag set. Any other
            // value must parse as a float using the current culture's number format.
            _zoom = 1.0f;
            if (zoom.Equals("thumb", StringComparison.CurrentCultureIgnoreCase))
            {
                _zoom = -1.0f;
                _isThumb = true;
            }
            else if (!float.TryParse(zoom, out _zoom))
            {
                return false;
            }

            // Only the exact text "true", after trimming, turns off widget drawing.
            if (Context.Request["form"] != null && Context.Request["form"].ToString().Trim() == "true")
            {
                _isDrawWidget = false;
            }
            return true;
        }

        /// <summary>
        /// Begin to response an invoking.
        /// </summary>
        /// <returns></returns>
        public override IAsyncResult BeginProcessRequest()
        {
            if (!PreProcess())
            {
                Logger.Info("Pre-process failed while requesting page image.");
                return this;
            }
            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in PageBGImgHandlerAsync class.");
                SetCompletion(404, false);
                return this;
            }
	        bool needAddToCache = true;
	        int dynamicType = EDynamicWatermarkType.UnknownDynamicWatermark;
	        // Besides the watermark settings, the store reports through needAddToCache whether the
	        // rendered page may be cached by the client.
	        _wmkInfo = ReaderAppWebContext.GetWebReaderStoreProvider().GetWatermarkDefaultConfig(_currentDoc.DocumentID, 
                _currentUser.LoginName, out needAddToCache, out dynamicType);


            _cacheToClient = needAddToCache;
            var req = new CreateBGImgRequest(_currentDoc, _pageIndex, _zoom, _isDrawWidget, _pdfPassword, true);
            // The ETag is the request's query string, so the same render parameters produce the
            // same tag on later requests.
            _Etag = req.GetQueryString();
            if (!_cacheToClient)
            {
                // Appending the current tick count makes the tag differ on every request, so
                // If-None-Match never matches and the image is always sent again.
                _Etag += DateTime.Now.Ticks.ToString();
            }

            string PageETag = _context.Request.Headers["If-None-Match"];
            // A missing If-None-Match header is null, which never equals the tag, so only a true
            // match returns 304.
            if (_Etag.Equals(PageETag, StringComparison.InvariantCultureIgnoreCase))
            {
                SetCompletion(304, false);
                return this;
            }
            bool cacheEnabled = true;
            bool immediateResponse = true;
            // For password-protected documents the shared cache is disabled and the response is
            // not immediate.
            if (!string.IsNullOrEmpty(_pdfPassword))
            {
                cacheEnabled = false;
                immediateResponse = false;
            }
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, req, immediateResponse, cacheEnabled, _createdTickCount, OnDataReceived, null);

            return this;            
        }

        /// <summary>
        /// Set the response status for the error occurred.
        /// </summary>
        /// <param name="state"></param>
        private void SetErrorResponse(int state)
        {
            // These headers keep error responses from being cached; the tick-count ETag differs on
            // every response.
            _context.Response.Expires = 0;
            _context.Response.CacheControl = "no-cache";
            _context.Response.Cache.SetNoStore();
            _context.Response.ExpiresAbsolute = DateTime.Now.AddSeconds(-1);
            _context.Response.AddHeader("cache-control", "private");
            _context.Response.AppendHeader("ETag", DateTime.Now.Ticks.ToString());
            _context.Response.AddHeader("Pragma", "no-cache");

            // The codes 1 and 3 complete with 202 Accepted; any other code completes with 404.
            if (state == 3 || state == 1)
            {
                SetCompletion(202, false);
            }
            else
            {
                SetCompletion(404,false);   
            }
           
        }

        /// <summary>
        /// 将imgData中的数据返回给客户端，如果需要加水印的话，就加上水印。
        /// </summary>
        /// <param name="imgData"></param>
        private void WriteImgStreamToClient(byte[] imgData)
        {
            // The watermark is applied when the image is written, to data from the cache and from
            // conversion alike.
            if (_wmkInfo != null && _wmkInfo.m_bAddWaterMark)
            {
                byte[] dataWithWatermark = Utility.AddWatermark(imgData, _wmkInfo);
                _context.Response.BinaryWrite(dataWithWatermark);
            }
            else
            {
                _context.Response.BinaryWrite(imgData);
            }
        }

        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);
            try
            {
                if (result.Status != DataRetrievalStatus.Success)
                {
                    // In-progress, busy and timed-out statuses are reported as server busy; every
                    // other non-success status counts as a failed render.
                    if (result.Status == DataRetrievalStatus.InProgress ||
                        result.Status == DataRetrievalStatus.ServiceBusy ||
                        result.Status == DataRetrievalStatus.Timerout)
                    {
                        SetErrorResponse(FXCreateImgErrInfo.ERROR_SERVER_BUSY);
                    }
                    else // failed or not found
                    {
                        SetErrorResponse(FXCreateImgErrInfo.ERROR_CREATE_IMG_FAILED);
                    }
                    return;
                }
                else
                {
                    _context.Response.ContentType = "image/png";
                    if (this._cacheToClient)
                    {
                        // HttpResponse.Expires is in minutes, so a cacheable image expires after
                        // 20; the ETag is returned for the next If-None-Match.
                        _context.Response.Expires = 20;
                        _context.Response.AppendHeader("ETag", _Etag);
                    }
                    else
                    {
                        //no cache and no timestamp.
                        _context.Response.Expires = 1;

                    }
                    if (result.IsRetrievedFromCache())
                    {
                        WriteImgStreamToClient(result.DataFromCache);
                    }
                    else
                    {
                        // Conversion errors skip the image and end with the failed-render code.
                        if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                        {
                            WriteImgStreamToClient(result.ConversionResponse.Data);
                        }
                        else
                        {
                            SetErrorResponse(FXCreateImgErrInfo.ERROR_CREATE_IMG_FAILED);
                            return;
                        }
                    }
                }

                // Reached only after an image has been written; error branches return earlier.
                SetCompletion(200, false);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", ex);
                SetCompletion(404, false);
            }
        }

        /// <summary>
        /// Called when a thread is waiting for asynchronous completion for this request.
        /// </summary>
        public override void EndProcessRequest()
        {
            // Waits at most Evviria_AsyncRequestEndTimeout milliseconds (default 60000), then
            // completes with 404 and throws TimeoutException; CleanLocalObjects always runs.
            CheckDisposed();

            int waitTimeout = Config.GetValue<int>("Evviria_AsyncRequestEndTimeout", 60 * 1000);
            try
            {
                if (!IsCompleted)
                {
                    if (!AsyncWaitHandle.WaitOne(waitTimeout, false))
                    {
                        SetCompletion(404, false);
                        throw new TimeoutException();
                    }
                }
            }
            finally
            {
                CleanLocalObjects();
            }
        }
    }
}
