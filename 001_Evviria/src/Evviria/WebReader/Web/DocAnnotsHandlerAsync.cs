/*
 * An asynchronous HTTP handler that returns a document's annotation data as JSON.
 * BeginProcessRequest runs PreProcess, looks up the stored PDF password (null is answered with
 * 404), and starts a DocAnnotsRequest through ViewHandler.BeginGetData. OnDataReceived writes
 * either {"error":0,"AnnotData":...} or an error object and marks completion. EndProcessRequest
 * waits up to the configured timeout for that completion and then releases local objects.
 */
using System;
using System.Text;
using System.Web;
using Evviria.WebReader.Web.ConversionClient;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Web
{
    public class DocAnnotsHandlerAsync : BaseAsyncHandler
    {
        /// <summary>
        /// An empty string means a document without a password; null from the store means the
        /// request is not authorized.
        /// </summary>
        private string _pdfPassword;

        public DocAnnotsHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            _pdfPassword = "";
        }

        /// <summary>
        /// Accepts every request without reading any query parameter and, unlike the other handlers
        /// here, does not call the base parsing.
        /// </summary>
        protected override bool ParseQueryString()
        {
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
                Logger.Info("Pre-process failed while requesting annotation information.");
                return this;
            }

            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in DocAnnotsHandlerAsync class.");
                SetCompletion(404, false);
                return this;
            }
            var req = new DocAnnotsRequest(_currentDoc, _pdfPassword, true);
            // Requests an immediate response with caching disabled; OnDataReceived receives the
            // result.
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, req, true, false, _createdTickCount, OnDataReceived, null);
            return this;
        }

        /// <summary>
        /// Failures are still sent with HTTP 200 and a JSON body. Example: conversion error code 5
        /// gives {"error":5,"status":0}; retrieval status 2 gives {"error":-1,"status":2}.
        /// </summary>
        private void SetErrorResponse(int serverState, int error)
        {
            string errorResponse = "{\"error\":" + error + ",\"status\":" + serverState + "}";
            _context.Response.ClearContent();
            _context.Response.Write(errorResponse);

            SetCompletion(200, false) ;
        }

        /// <summary>
        /// The annotation bytes are decoded as UTF-8 and embedded as one JSON string value, escaped
        /// by LitJson, next to "error":0.
        /// </summary>
        private string ComposeResponseStream(byte[] responseData)
        {
            StringBuilder sb = new StringBuilder();
            LitJson.JsonWriter jWrite = new LitJson.JsonWriter(sb);
            jWrite.WriteObjectStart();
            jWrite.WritePropertyName("error");
            jWrite.Write(0); 

            jWrite.WritePropertyName("AnnotData");
            jWrite.Write(StringUtils.FromUtf8ByteArray(responseData));
            jWrite.WriteObjectEnd();
            return sb.ToString();
        }

        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            // EndGetData runs before the try, so only failures after it are turned into a 404
            // completion.
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);
            try
            {
                if (result.Status == DataRetrievalStatus.Success)
                {
                    // Cached data and a successful fresh conversion produce the same JSON body.
                    if (result.IsRetrievedFromCache())
                    {
                        _context.Response.Write(ComposeResponseStream(result.DataFromCache));
                    }
                    else
                    {
                        if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                        {
                            _context.Response.Write(ComposeResponseStream(result.ConversionResponse.Data));
                        }
                        else
                        {
                            SetErrorResponse(0, (int)result.ConversionResponse.ErrorCode);
                            return;
                        }
                    }
                }
                else
                {
                    SetErrorResponse((int)result.Status,-1);
                    return;
                }
                // Reached only on the success paths, because both error branches return after
                // SetErrorResponse has completed the request.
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
