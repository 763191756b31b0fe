using System;
using System.Collections;
using System.Web;
using System.Xml;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.ConversionClient;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// This class processes requests asynchronously to improve performance of request processing, mainly for form xml requests.
    /// </summary>
    public class FormXmlHandlerAsync : BaseAsyncHandler
    {
        #region CTOR
        /// <summary>
        /// Initialize a new instance of FormXmlHanlderAsync.
        /// </summary>
        /// <param name="context"></param>
        /// <param name="callback"></param>
        /// <param name="state"></param>
        public FormXmlHandlerAsync(HttpContext context, AsyncCallback callback, object state)
            : base(context, callback, state)
        {
            // Pages are collected into a single <Pages> document as their results arrive.
            _pageIndexs = new ArrayList();
            _completedPageCount = 0;
            // The password starts empty and is replaced in BeginProcessRequest before any page
            // request is issued.
            _pdfPassword = "";
            _dataName = "page.xml";
            _serverState = 0;

            _xmlDoc = new XmlDocument();
            _root = _xmlDoc.CreateElement("Pages");
            _xmlDoc.AppendChild(_root);
        }
        #endregion

        #region Private fields.
        private ArrayList _pageIndexs;
        private int _completedPageCount; //The count of the pages which were already parsed.
        private String _pdfPassword;
        private String _dataName;
        private int _serverState;
        private XmlDocument _xmlDoc;
        private XmlElement _root;
        #endregion

        #region Override methods
        protected override bool ParseQueryString()
        {
            base.ParseQueryString();

            String pageN = "";
            if (Context.Request["page"] != null)
                pageN = Context.Request["page"].ToString().Trim();
            else
                return false;

            // "page" holds indexes separated by ';'. For example, "3;5;x;" yields 3 and 5; empty
            // or non-numeric parts are skipped. Duplicates are kept, so "2;2" issues two requests.
            string[] strPN = pageN.Split(new Char[] { ';' });
            for (int i = 0; i < strPN.Length; i++)
            {
                int iPageN = -1;
                if (!String.IsNullOrEmpty(strPN[i]) && Int32.TryParse(strPN[i], out iPageN))
                    _pageIndexs.Add(iPageN);
            }

            // The request fails unless at least one valid index was found.
            if (_pageIndexs.Count <= 0)
                return false;

            return true; //Adding support for ct etc. in the base class.
        }

        public override IAsyncResult BeginProcessRequest()
        {
            //Pre-process to check parameters, permission etc.
            if (!PreProcess())
            {
                // PreProcess has already answered 404 on the paths where it returns false.
                Logger.Info("Pre-process failed while requesting form xml information.");
                return this;
            }

            _pdfPassword = Web.Common.ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_currentDoc.DocumentID);
            // A null password means the file needs one that the user has not supplied, so no page
            // data is requested.
            if (_pdfPassword == null)
            {
                Logger.Info("Unauthorized request in FormXmlHandlerAsync class.");
                //We must return the response if the file has password and user has not showed password.

                this.SetCompletion(404, false);
                return this;
            }

            //Process more than one request.
            int count = _pageIndexs.Count;
            // One asynchronous conversion is started per page. The boxed page index is passed as
            // the state and read back in OnDataReceived.
            for (int i = 0; i < count; i++)
            {
                FormParseRequest request = new FormParseRequest(_currentDoc, (int)_pageIndexs[i], _dataName, _pdfPassword, true);
                ReaderApp.ViewHandler.BeginGetData(_currentDoc, request, true/*EnableTimeout*/, request.AddToCache, _createdTickCount, this.OnDataReceived, _pageIndexs[i]);
            }
            return this;
        }

        private void SetErrorResponse(int state, int error)
        {
            // The error is reported in the XML body while the HTTP status is 200. Msg holds the
            // conversion error code and status the retrieval state.
            String strError = "<Pages Error=\"Error\" Msg=\"" + error.ToString() + "\" status =\"" + state.ToString() + "\"></Pages>";
            _context.Response.ClearContent();
            _context.Response.ContentEncoding = System.Text.Encoding.UTF8;
            _context.Response.ContentType = "text/xml";
            _context.Response.Write(strError);

            //The async operation has completed.
            this.SetCompletion(200, false);
        }

        /// <summary>
        /// The callback method to be called after each request completes.
        /// </summary>
        protected virtual void OnDataReceived(IAsyncResult ar)
        {
            bool bUnexpectedException = false;
            // This is the page index that was passed as the state to BeginGetData.
            int iPageN = (int)ar.AsyncState;

            //Get result data from the BeginGetData method.
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(ar);

            try
            {
                if (result.Status == DataRetrievalStatus.Success)
                {
                    string strContent = "";
                    //After the result was returned, check whether the original cache has already been updated by another request response.
                    if (result.IsRetrievedFromCache())
                    {
                        // Cached data and fresh conversion data are both decoded as UTF-8. If
                        // neither is usable, strContent stays empty and the page is skipped.
                        strContent = System.Text.Encoding.UTF8.GetString(result.DataFromCache);
                    }
                    else if (result.ConversionResponse.ErrorCode == Conversion.Framework.FXPDFError.ERROR_SUCCESS)
                    {
                        strContent = System.Text.Encoding.UTF8.GetString(result.ConversionResponse.Data);
                    }

                    if (strContent.Length > 0)
                    {
                        XmlDocument xmlSDoc = new XmlDocument();
                        // With no resolver, external DTDs and entities in the returned XML are not
                        // fetched.
                        xmlSDoc.XmlResolver = null;
                        xmlSDoc.LoadXml(strContent);


                        //The servver state and format are both OK
                        // Pages completing on different threads add to the one document in turn.
                        lock (_xmlDoc)
                        {
                            XmlElement page = _xmlDoc.CreateElement("Page");
                            page.SetAttribute("PageNo", iPageN.ToString());
                            // Only the children of the returned root are kept, wrapped in a Page
                            // element that carries the index. Pages appear in arrival order, not
                            // request order.
                            page.InnerXml = xmlSDoc.DocumentElement.InnerXml;

                            _root.AppendChild(page);
                        }
                    }
                }
                else if (result.Status == DataRetrievalStatus.InProgress ||
                         result.Status == DataRetrievalStatus.ServiceBusy ||
                         result.Status == DataRetrievalStatus.Timerout)
                {
                    // Only the last non-success state is kept. It is reported only if no page
                    // succeeded.
                    _serverState = (int)result.Status;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Unexpected exception while calling method 'OnDataReceived'.", e);
                bUnexpectedException = true;
            }

            ////The count of the pages which were already parsed. plus one for every request.
            //Output the result to client if everything was ok.
            if (System.Threading.Interlocked.Increment(ref _completedPageCount) == _pageIndexs.Count)
            {
                // The response is sent once every page has reported. If any page succeeded, the
                // result is 200 with those pages, even when others failed.
                if (_root.HasChildNodes)
                {
                    _context.Response.ContentEncoding = System.Text.Encoding.UTF8;
                    _context.Response.ContentType = "text/xml";
                    // HttpResponse.Expires is in minutes, so clients may cache this XML for 20
                    // minutes.
                    _context.Response.Expires = 20;
                    _context.Response.Write(_xmlDoc.InnerXml);

                    //The async operation has completed.
                    this.SetCompletion(200, false);
                }
                else if (bUnexpectedException)
                {
                    this.SetCompletion(404, false);
                }
                else
                {
                    // When no page recorded a server state, the status of the last result to
                    // arrive is reported instead; a result without a conversion response reports
                    // error -1, as the JSON handlers do.
                    SetErrorResponse(_serverState == 0 ? (int)result.Status : _serverState, result.ConversionResponse == null ? -1 : (int)result.ConversionResponse.ErrorCode);
                }
            }
        }

        /// <summary>
        /// Called when the FormXmlHandlerAsync instance will be released.
        /// </summary>
        public override void EndProcessRequest()
        {
            CheckDisposed();

            //Set the timeout to prevent the response hang while upstream conversion services failed.
            int iTimeout = Config.GetValue<int>("Evviria_AsyncRequestEndTimeout", 60000);
            try
            {
                // IsCompleted is checked first, so the handle getter, which throws after disposal,
                // is reached only while the request is still pending.
                if (!IsCompleted && !AsyncWaitHandle.WaitOne(iTimeout, false))
                {
                    // On timeout the client gets a 404 before the exception propagates.
                    this.SetCompletion(404, false);
                    throw new TimeoutException();
                }
            }
            finally
            {
                // Local references are released whether the wait succeeded, timed out or threw.
                CleanLocalObjects();
            }
        }
        #endregion
    }
}
