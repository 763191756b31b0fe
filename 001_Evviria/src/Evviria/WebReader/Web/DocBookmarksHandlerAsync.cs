/*
 * Serves a document's bookmarks as JSON through the asynchronous handler pattern.
 * BeginProcessRequest runs the base pre-processing, looks up the document's PDF password, and
 * starts a fetch through the view handler with OnDataReceived as callback, returning itself as the
 * IAsyncResult on every path. OnDataReceived writes either the bookmark JSON or an error object
 * and completes the request. EndProcessRequest waits for that completion up to a configured
 * timeout and then always cleans up local objects.
 */
using System;
using System.Web;
using Evviria.WebReader.Common;
using Evviria.WebReader.Web.ConversionClient;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Class for getting bookmarks.
    /// </summary>
    public class DocBookmarksHandlerAsync : BaseAsyncHandler
    {
        private string _pdfPassword;

        public DocBookmarksHandlerAsync(HttpContext context, AsyncCallback callback, object state) :
            base(context, callback, state)
        {
            _pdfPassword = "";
        }

        /// <summary>
        /// No query parameters are read by this handler, so parsing always succeeds.
        /// </summary>
        protected override bool ParseQueryString()
        {
            return true;
        }

        public override IAsyncResult BeginProcessRequest()
        {
            if (!PreProcess())
            {
                Logger.Info("Pre-process failed while requesting bookmark information.");
                return this;
            }


            // Only null is rejected, ending the request with 404; any other string, the empty
            // string included, is passed on with the bookmark request.
            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in DocBookmarkHandlerAsync class.");
                SetCompletion(404, false);
                return this;
            }

            DocBookmarksRequest request = new DocBookmarksRequest(_currentDoc, _pdfPassword, true);
            // OnDataReceived receives the result of this fetch; this method returns without
            // waiting for it.
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, request, true, false, _createdTickCount, OnDataReceived, null);

            return this;
        }
        /// <summary>
        /// 写Json错误响应
        /// </summary>
        /// <param name="serverState">状态机</param>
        /// <param name="error">错误标识</param>
        private void SetErrorResponse(int serverState, int error)
        {
            // For status 2 and error -1 this writes {"error":-1,"status":2}. The HTTP status stays
            // 200, so clients must read the error field to detect failure.
            string strError = "{\"error\":" + error.ToString() + ",\"status\":" + serverState.ToString() + "}";
            _context.Response.ClearContent();
            _context.Response.Write(strError);
            SetCompletion(200, false);
        }
        /// <summary>
        /// 返回数据流
        /// </summary>
        /// <param name="responseData"></param>
        /// <returns></returns>
        private string ComposeResponseStream(byte[] responseData)
        {
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            LitJson.JsonWriter jsonWriter = new LitJson.JsonWriter(stringBuilder);
            jsonWriter.WriteObjectStart();
            jsonWriter.WritePropertyName("error");
            jsonWriter.Write(0);
            jsonWriter.WritePropertyName("BookmarkInfo");

            // The UTF-8 bookmark text is written as a JSON string value, so it is escaped rather
            // than embedded as raw JSON, giving {"error":0,"BookmarkInfo":"..."}.
            string dataStringContent = StringUtils.FromUtf8ByteArray(responseData);

            jsonWriter.Write(dataStringContent);

            jsonWriter.WriteObjectEnd();
            return stringBuilder.ToString();

        }
        /// <summary>
        /// 数据获取完毕
        /// </summary>
        /// <param name="ar"></param>
        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            DataRetrievalResult drr = ReaderApp.ViewHandler.EndGetData(ar);

            try
            {
                if (drr.Status == DataRetrievalStatus.Success)
                {
                    if (drr.IsRetrievedFromCache())
                    {
                        _context.Response.Write(ComposeResponseStream(drr.DataFromCache));
                    }
                    else
                    {
                        // A conversion that ended with any code other than ERROR_SUCCESS is
                        // reported with status Success and that code as error.
                        if (drr.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                        {
                            _context.Response.Write(ComposeResponseStream(drr.ConversionResponse.Data));
                        }
                        else
                        {
                            SetErrorResponse((int)DataRetrievalStatus.Success, (int)drr.ConversionResponse.ErrorCode);
                            return;
                        }
                    }
                }
                else
                {
                    // Every non-success retrieval status is sent with error -1.
                    SetErrorResponse((int)drr.Status, -1);
                    return;
                }
                // Reached only after the bookmark JSON was written; the error paths return early
                // because SetErrorResponse already completed the request with 200.
                SetCompletion(200, false);
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", e);
                // A failure while composing or writing the response ends the request with 404.
                SetCompletion(404, false);
            }
        }

        public override void EndProcessRequest()
        {
            CheckDisposed();

            // Timeout comes from the setting Evviria_AsyncRequestEndTimeout, defaulting to 60000
            // ms, one minute.
            int timeoutMs = Config.GetValue<Int32>("Evviria_AsyncRequestEndTimeout",
                60000);

            try
            {
                // When the wait expires the request is completed with 404 and a TimeoutException
                // is thrown; the finally block still runs CleanLocalObjects on every path.
                if (!IsCompleted)
                {
                    // wait for all BeginProcessRequest to complete
                    if (!AsyncWaitHandle.WaitOne(timeoutMs, false))
                    {
                        // execution timeout to meet the waiting handle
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
