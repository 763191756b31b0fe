/*
 * An asynchronous HTTP handler that exports a PDF's form data as a file download. ParseQueryString
 * requires filetype and formdata and unescapes the form data. BeginProcessRequest checks the
 * stored PDF password and sends a FormDataExportRequest through ViewHandler.BeginGetData.
 * OnDataReceived picks the content type and file name from the file type and streams the bytes as
 * an attachment. EndProcessRequest waits for completion with the configured timeout.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Evviria.WebReader.Web.ConversionClient;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Web
{
    public class ExportFormDataHandlerAsync : BaseAsyncHandler
    {
        /// <summary>
        /// "xml" and "fdf" select those formats; any other value, compared case-sensitively,
        /// exports as PDF.
        /// </summary>
        private string _fileType;
        private string _formData;
        private string _pdfPassword;

        public ExportFormDataHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            _fileType = "";
            _formData = "";
            _pdfPassword = "";
        }

        /// <summary>
        /// Base parsing runs first. A missing filetype or formdata makes the request invalid.
        /// </summary>
        protected override bool ParseQueryString()
        {
            base.ParseQueryString();

            if (Context.Request["filetype"] != null)
            {
                _fileType = Context.Request["filetype"].ToString().Trim();
            }
            else
            {
                return false;
            }
            if (Context.Request["formdata"] != null)
            {
                _formData = Context.Request["formdata"].ToString().Trim();
            }
            else
            {
                return false;
            }

            // JScript unescape decodes %XX and %uXXXX sequences such as those produced by the
            // browser escape function; for example "a%20b" becomes "a b".
            _formData = Microsoft.JScript.GlobalObject.unescape(_formData);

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
                Logger.Info("Pre-process failed while requesting form information.");
                return this;
            }
            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in ExportFormDataHandlerAsync class.");
                SetCompletion(404, false);
                return this;
            }
            var req = new FormDataExportRequest(_currentDoc, _fileType, _formData, _pdfPassword);
            // Asks for a response that is neither immediate nor cached, since the export depends
            // on the submitted form data.
            ReaderApp.ViewHandler.BeginGetData(_currentDoc, req, false, false, _createdTickCount, OnDataReceived, null);
            return this;
        }

        /// <summary>
        /// On a conversion error the numeric error code is written as plain text; on a non-success
        /// retrieval status nothing is written. Both cases still complete with 200.
        /// </summary>
        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);
            try
            {
                if (result.Status == DataRetrievalStatus.Success)
                {
                    byte[] responseData = null;

                    if (result.IsRetrievedFromCache())
                    {
                        responseData = result.DataFromCache;
                    }
                    else
                    {
                        if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                        {
                            responseData = result.ConversionResponse.Data;
                        }
                        else
                        {
                            _context.Response.Write(((int)result.ConversionResponse.ErrorCode).ToString());
                        }
                    }

                    if (responseData != null)
                    {
                        // The defaults describe a PDF export; xml and fdf override both the
                        // content type and the extension.
                        var cotentType = "application/pdf";
                        var fileExtension = ".pdf";
                        if (_fileType.Equals("xml"))
                        {
                            cotentType = "text/html;charset=utf-8";
                            fileExtension = ".xml";
                        }
                        else if (_fileType.Equals("fdf"))
                        {
                            cotentType = "application/octet-stream";
                            fileExtension = ".fdf";
                        }

                        var fileName = _currentDoc.FileName;
                        // Strips a lowercase ".pdf" suffix only. Example: "form.pdf" exported as
                        // xml gives "form.xml", while "form.PDF" gives "form.PDF.xml".
                        if (fileName.EndsWith(".pdf"))
                        {
                            fileName = fileName.Substring(0, fileName.Length - 4);
                        }
                        // From here fileExtension holds the full download file name, not just the
                        // extension.
                        fileExtension = fileName + fileExtension;

                        _context.Response.Clear();
                        _context.Response.ContentEncoding = Encoding.UTF8;
                        _context.Response.ContentType = cotentType;
                        // Expires of -1 marks the response as already expired, so the browser does
                        // not reuse the download.
                        _context.Response.Expires = -1;
                        // Internet Explorer gets the name hex-encoded, other browsers (and a
                        // request with no User-Agent) get it quoted.
                        string userAgent = _context.Request.UserAgent ?? "";
                        if (userAgent.Contains("MSIE") || userAgent.Contains("msie"))
                        {
                            _context.Response.AddHeader("Content-Disposition", "attachment;filename=" + StringUtils.FileNameToHexString(fileExtension));
                        }
                        else
                        {
                            _context.Response.AddHeader("Content-Disposition", "attachment;filename=\"" + fileExtension + "\"");
                        }
                        _context.Response.BinaryWrite(responseData);
                    }
                }
                // Reached after a written download, a written error code, or a non-success status
                // alike.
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
            // completes with 404 and throws TimeoutException; local objects are cleaned up either
            // way.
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
