/*
 * Runs a text search on one page of the current document through the asynchronous handler
 * interface. BeginProcessRequest reads an optional "ct" tick count and answers 503 when the find
 * feature bit is off. It then calls ParseQueryString, which turns the posted form fields into
 * search settings, loads the document and user from the request context, and requires the Read
 * right. A CFX_FindTool searches the requested page, and its result string is stored in an
 * AsyncResult that is completed before BeginProcessRequest returns. EndProcessRequest takes that
 * result and writes it as the response body.
 */
using System;
using System.Web;
using System.Web.SessionState;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Web.ConversionClient;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// search text in a page of the current document
    /// </summary>
    public class SearchTextHandler : IHttpAsyncHandler, IRequiresSessionState, IReadOnlySessionState
    {
        /// <summary>
        /// These fields hold per-request state. They are set in BeginProcessRequest and
        /// ParseQueryString and read again in EndProcessRequest, which is why IsReusable returns
        /// false.
        /// </summary>
        private HttpContext _curContext;
        private BaseDocument _currentDoc;
        private BaseUser _currentUser;
        private FXWebReaderSearchInfo _searchInfo;
        /// <summary>
        /// Holds the tick count posted as "ct", or 0 when it is absent or does not parse. It is
        /// handed to CFX_FindTool.
        /// </summary>
        protected long _createdTickCount;

        /// <summary>
        /// ctor
        /// </summary>
        public SearchTextHandler()
        {
            _curContext = null;
            _currentDoc = null;
            _currentUser = null;
            _searchInfo = null;
        }

        /// <summary>
        /// parse search params from the posted form
        /// </summary>
        protected bool ParseQueryString()
        {
            try
            {
                _searchInfo = new FXWebReaderSearchInfo();
                // If the form has no "key" field, ToString on null throws; the catch below logs it
                // and returns false.
                _searchInfo.m_szContentToSearch = _curContext.Request.Form["key"].ToString();
                _searchInfo.m_szContentToSearch = _curContext.Server.UrlDecode(_searchInfo.m_szContentToSearch);
                // A missing numeric field converts to 0, while non-numeric text throws
                // FormatException, which the catch below handles.
                _searchInfo.m_nCurrentPageIndex = Convert.ToInt32(_curContext.Request.Form["page"]);
                _searchInfo.m_nCurCharIndex = Convert.ToInt32(_curContext.Request.Form["charIndex"]);
                _searchInfo.m_nPageCount = Convert.ToInt32(_curContext.Request.Form["pageCnt"]);
                _searchInfo.m_nFirstTimeSearchPageIndex = Convert.ToInt32(_curContext.Request.Form["firstPage"]);
                // The flag is true only for the value 1: "1" gives true, while "0", "2" or a
                // missing field give false.
                _searchInfo.m_bSearchDown = (Convert.ToInt32(_curContext.Request.Form["bDown"])==1);
                _searchInfo.m_bCaseSensitive = (Convert.ToInt32(_curContext.Request.Form["bCase"])==1);
                _searchInfo.m_bMarchWholeWord = (Convert.ToInt32(_curContext.Request.Form["bWord"]) == 1);

                // get current document container
                _currentDoc = ReaderAppContext.DocStore.GetDocument(_curContext);
                // A missing document or user fails the request quietly, with no log entry; only
                // exceptions are logged.
                if (_currentDoc == null)
                {
                    return false;
                }

                // get current user container
                _currentUser = ReaderAppContext.UserStore.GetUser(_curContext);
                if (_currentUser == null)
                {
                    return false;
                }

               // set user to current document
                _currentDoc.SetUser(_currentUser);
                // verify rights to view
                if ((_currentDoc.DocRights & DocumentRights.Read) == 0)
                {
                    return false;
                }
            }
            catch (Exception exp)
            {
                Logger.Error("Unexpected exception while parsing text searching request.", exp);
                return false;
            }
            return true;
        }

        /// <summary>
        /// return a error result
        /// </summary>
        private void SetErrorResponse(AsyncResult<SearchTextResult> result)
        {
            // A failure still answers 200 with an empty body, the same body EndProcessRequest
            // writes when there is no result string.
            _curContext.Response.Write("");
            _curContext.Response.StatusCode = 200;

            // The handle is completed with an empty result so that EndProcessRequest has something
            // to wait on and return.
            result.SetCompleted(new SearchTextResult(), null, false);
        }
                        
       #region Implement System.Web.IHttpAsyncHandler
       public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback callback, object extraData)
       {
           _createdTickCount = 0;
           _curContext = context;
           if (_curContext.Request["ct"] != null)
           {
               try
               {
                   // Surrounding spaces are trimmed, so " 12345 " gives 12345. Any parse error is
                   // ignored and the value stays 0.
                   _createdTickCount = Int64.Parse(_curContext.Request["ct"].ToString().Trim());
               }
               catch (Exception )
               {
               }
           }

           context.Application["ViewHandler"] = ConversionClient.ReaderApp.ViewHandler;
           // The Evviria_Features setting is a bit mask; without the FindTool bit every search
           // gets 503, and a missing setting defaults to 0, which disables the tool.
           int features = Config.GetValue<int>("Evviria_Features", 0);
           if ((features & EReaderPlugin.FindTool) == 0)
           {
               Logger.Info("Find tool feature has been disabled via configuration.");
               context.Response.StatusCode = 503;
               context.Response.End();
               return null;
           }
           AsyncResult<SearchTextResult> asyncResult = new AsyncResult<SearchTextResult>(callback, extraData);

           // When parsing fails, the handle is completed with the error response and returned
           // without any search.
           if (!ParseQueryString())
           {
               SetErrorResponse(asyncResult);
               return asyncResult;
           }

           SearchTextResult renderResult = new SearchTextResult();
           CFX_FindTool findTool = new CFX_FindTool(_currentDoc, _createdTickCount);
           // The search range always starts at page 0 and ends at the last page of the count the
           // client posted; the range is inclusive.
           findTool.SetSearchPageRange(0, _searchInfo.m_nPageCount - 1);
           SCH_INFO schInfo = new SCH_INFO();
           // Each flag is added only if its option is on: bCase=1 with bWord=0 sets only
           // FLAG_MATCH_CASE, and both off leaves the flags at 0.
           schInfo._dwFlags = (ulong)((_searchInfo.m_bCaseSensitive ? SCH_FLAG.FLAG_MATCH_CASE : 0) | (_searchInfo.m_bMarchWholeWord ? SCH_FLAG.FLAG_MATCH_WHOLEWORD : 0));
           findTool.SetSearchInfo(schInfo);

           // The matched text comes back through the ref argument into renderResult. Both branches
           // complete the handle the same way, so the boolean return does not change the response.
           if (findTool.SearchAPageWithKey(_searchInfo.m_szContentToSearch, _searchInfo.m_nCurrentPageIndex, 
               _searchInfo.m_nCurCharIndex, ref renderResult.SearchResult,
               _searchInfo.m_nFirstTimeSearchPageIndex, _searchInfo.m_bSearchDown))
           {
               asyncResult.SetCompleted(renderResult, null, false);
           }
           else
           {
               asyncResult.SetCompleted(renderResult, null, false);
           }
           return asyncResult;
        }
        
        public void EndProcessRequest(IAsyncResult result)
        {
            // Only the handle built by BeginProcessRequest is accepted; any other IAsyncResult
            // throws.
            AsyncResult<SearchTextResult> asyncResult = result as AsyncResult<SearchTextResult>;
            if (asyncResult == null)
            {
                throw new InvalidOperationException();
            }

            // Every path that returns a handle has already called SetCompleted on it, so this wait
            // finds the result ready.
            SearchTextResult searchResult = asyncResult.WaitForCompletion();
            if (searchResult.SearchResult != null)
            {
                _curContext.Response.Write(searchResult.SearchResult);
            }
            else
            {
                _curContext.Response.Write("");
            }
            _curContext.Response.StatusCode = 200;
        }
        #endregion

        public void ProcessRequest(HttpContext context)
        {
            // Only the asynchronous Begin/End path is supported; a synchronous call throws.
            throw new InvalidOperationException();
        }


        #region System.Web.IHttpHandler

        public bool IsReusable
        {
            get { return false; }
        }
        #endregion
    }
}
