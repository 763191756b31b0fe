/*
 * Runs text searches over a PDF document's pages and returns the matches as JSON. Each page's text
 * is fetched through the view handler, either from cache or from a fresh conversion, using the
 * document's stored password. It is parsed into a CFX_TextPage, whose FindFirst/FindNext cursor
 * yields the matches on that page. SearchPages collects every match in a span of pages, while
 * SearchAPageWithKey finds the next or previous match from a start position and wraps around the
 * range set by SetSearchPageRange. Both replace m_SearchInfo with a record holding the new key but
 * the old flags, so flags must be set through SetSearchInfo first.
 */
using System;
using System.Web;
using LitJson;
using System.Text;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web.Common;

namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// An instance is bound to one document and to the tick count it forwards to every page data
    /// request, and it keeps the search range and flags between calls.
    /// </summary>
    public class CFX_FindTool
    {
        private Object m_ComLock = new Object();

        /// <summary>
        /// Inclusive page bounds. SearchAPageWithKey refuses to run when the max is below the min,
        /// or when the current or first-searched page is above the max.
        /// </summary>
        public int m_nMinSearchPageIndex;
        public int m_nMaxSearchPageIndex;
        /// <summary>
        /// Only _dwFlags carries over to later searches, because each search overwrites this with a
        /// new record holding its own key.
        /// </summary>
        public SCH_INFO m_SearchInfo;
        public CFX_TextPage m_pTextPageFind;
        public int m_iCurPageIndex;
        /// <summary>
        /// Cursor written by UpdateTextFind and advanced by FindText.
        /// </summary>
        public SCH_CONTEXT m_LastTextPos;
        private BaseDocument _curBaseDoc;
        private string _pdfPassword;
        /// <summary>
        /// Passed unchanged to BeginGetData for every page fetch.
        /// </summary>
        private long _createdTickCount;

        public CFX_FindTool(BaseDocument baseDoc, long createdTickCount)
        {
            _curBaseDoc = baseDoc;
            _pdfPassword = "";
            _createdTickCount = createdTickCount;
        }

        ~CFX_FindTool()
        {
        }

        public void SetSearchPageRange(int nMinPageIndex, int nMaxPageIndex)
        {
            m_nMinSearchPageIndex = nMinPageIndex;
            m_nMaxSearchPageIndex = nMaxPageIndex;
        }

        public void SetSearchInfo(SCH_INFO info)
        {
            m_SearchInfo = info;
        }

        /// <summary>
        /// Finds the match to select from a start page and character, in the direction given by
        /// bDown, and writes the single page holding it as JSON into szJsonResult. The string is
        /// left untouched when nothing is found. Returns false at once for an empty key, a negative
        /// page, an inverted range, or a current or first-searched page beyond the max;
        /// iFirstSearchedPage is used only in that check.
        /// </summary>
        public bool SearchAPageWithKey(string szKey, int iCurPageIndex, int iStartCharIndex, ref string szJsonResult, int iFirstSearchedPage, bool bDown)
        {
            if (szKey == String.Empty || iCurPageIndex < 0 || (m_nMaxSearchPageIndex - m_nMinSearchPageIndex) < 0 || iCurPageIndex > m_nMaxSearchPageIndex || iFirstSearchedPage > m_nMaxSearchPageIndex)
                return false;
            // A negative start is clamped to 0, so a forward search on the current page accepts
            // matches from the start of the page.
            if (iStartCharIndex < 0)
            {
                iStartCharIndex = 0;
            }
            bool bFind = false;
            // Both passes share allResult and pageResult. A page is appended only when it is
            // accepted, and the search stops there, so the JSON holds at most one page.
            CFX_AllFindResults allResult = new CFX_AllFindResults();
            SCH_INFO info = new SCH_INFO();
            info._szFindWhat = szKey;
            info._dwFlags = m_SearchInfo._dwFlags;
            SetSearchInfo(info);
            CFX_PageFindResult pageResult = new CFX_PageFindResult();
            if (bDown)
            {
                // A forward search runs from the current page to the last page starting at
                // iStartCharIndex, then wraps from the first page up to the current page starting
                // at char 0. With a range of 0..9 and current page 4, the order is 4..9, then
                // 0..4.
                bFind = SearchInRange(iCurPageIndex, m_nMaxSearchPageIndex, iStartCharIndex, iCurPageIndex, ref allResult, ref pageResult, true);
                if (!bFind)
                {
                    bFind = SearchInRange(m_nMinSearchPageIndex, iCurPageIndex, 0, iCurPageIndex, ref allResult, ref pageResult, true);
                }
            }
            else
            {
                // Backward search walks from the current page down to the first page, then wraps
                // from the last page down to the current page, starting at char 0. With a range of
                // 0..9 and current page 4, the order is 4..0, then 9..4.
                bFind = SearchInRange(m_nMinSearchPageIndex, iCurPageIndex, iStartCharIndex, iCurPageIndex, ref allResult, ref pageResult, false);
                if (!bFind)
                {
                    bFind = SearchInRange(iCurPageIndex, m_nMaxSearchPageIndex, 0, iCurPageIndex, ref allResult, ref pageResult, false);
                }
            }

            if (bFind)
                szJsonResult = allResult.GetJsonResult();
            return bFind;
        }

        /// <summary>
        /// Builds a JSON object whose error is 0 and whose TextPageData is the UTF-8 bytes decoded
        /// as a string.
        /// </summary>
        private string ComposePageTextResponseStream(byte[] responseData)
        {
            StringBuilder sb = new StringBuilder();
            JsonWriter writer = new JsonWriter(sb);

            writer.WriteObjectStart();
            writer.WritePropertyName("error");
            writer.Write(0);
            writer.WritePropertyName("TextPageData");
            writer.Write(StringUtils.FromUtf8ByteArray(responseData));
            writer.WriteObjectEnd();
            return sb.ToString();
        }

        /// <summary>
        /// Loads one page's text by calling BeginGetData and then EndGetData straight away for the
        /// result. Returns null when retrieval fails, when the conversion reports an error, when
        /// the data is null, or when Init rejects the text. It also returns null, and logs, when an
        /// exception is thrown inside the try; the password lookup and data request sit outside it.
        /// </summary>
        protected CFX_TextPage CreateATextPage(int iPageIndex)
        {
            CFX_TextPage pTextPage = null;
            // The password is looked up again on every page fetch and stored in _pdfPassword.
            _pdfPassword = ReaderAppWebContext.GetWebReaderStoreProvider().GetFilePassword(_curBaseDoc.DocumentID);

            PageTextRequest request = new Evviria.WebReader.Conversion.Framework.PageTextRequest(_curBaseDoc, iPageIndex, _pdfPassword, true);

            IAsyncResult res = ReaderApp.ViewHandler.BeginGetData(_curBaseDoc, request, true, request.AddToCache, _createdTickCount, null, null);
            DataRetrievalResult result = ReaderApp.ViewHandler.EndGetData(res);
            try
            {
                if (result.Status == DataRetrievalStatus.Success)
                {
                    // Cached data and fresh conversion output are both UTF-8 text and are parsed
                    // the same way; only the fresh path checks the conversion error code.
                    if (result.IsRetrievedFromCache())
                    {
                        if (result.DataFromCache == null)
                        {
                            return null;
                        }
                        pTextPage = new CFX_TextPage();
                        if (!pTextPage.Init(StringUtils.FromUtf8ByteArray(result.DataFromCache)))
                        {
                            return null;
                        }
                    }
                    else
                    {
                        if (result.ConversionResponse.ErrorCode == FXPDFError.ERROR_SUCCESS)
                        {
                            if (result.ConversionResponse.Data == null)
                            {
                                return null;
                            }
                            pTextPage = new CFX_TextPage();
                            if (!pTextPage.Init(StringUtils.FromUtf8ByteArray(result.ConversionResponse.Data)))
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (Exception ex)
            {
                string logStr = string.Format("Unexpected exception while getting text information of page:{0}.", iPageIndex);
                Logger.Error(logStr, ex);
                return null;
            }
            return pTextPage;
        }

        /// <summary>
        /// Starts a cursor with m_SearchInfo on a newly constructed CFX_TextPage that has not had
        /// Init called; FindText then advances that cursor.
        /// </summary>
        protected void UpdateTextFind()
        {
            m_pTextPageFind = new CFX_TextPage();
            m_LastTextPos = m_pTextPageFind.FindFirst(m_SearchInfo);
        }

        protected void Find()
        {
            UpdateTextFind();
        }

        /// <summary>
        /// Moves m_LastTextPos forward by one match and reports success only; the FINDRESULT it
        /// fills is dropped.
        /// </summary>
        protected bool FindText(SCH_INFO curinfo)
        {
            FINDRESULT result = new FINDRESULT();
            bool bSucceed = false;
            bSucceed = m_pTextPageFind.FindNext(ref m_LastTextPos, ref result);
            return bSucceed;
        }

        /// <summary>
        /// Collects every match on each page from nStartPage to nEndPage inclusive, swapping
        /// reversed bounds first, so pages 5..3 with a count of 10 become 3..5. Fails when
        /// nPageCount is not positive or a bound is negative or not below nPageCount. Pages whose
        /// text can't be loaded, or that have no match, are skipped.
        /// </summary>
        protected bool SearchPages(string szKey, int nPageCount, int nStartPage, int nEndPage, ref string szJsonResult)
        {
            if (nStartPage > nEndPage)
            {
                GenericUtils.Swap(ref nStartPage, ref nEndPage);
            }

            if (nPageCount <= 0 || nStartPage < 0 || nEndPage < 0 || nEndPage >= nPageCount)
            {
                return false;
            }
            SCH_INFO info = new SCH_INFO();
            info._szFindWhat = szKey;
            info._dwFlags = m_SearchInfo._dwFlags;
            SetSearchInfo(info);

            CFX_AllFindResults allResult = new CFX_AllFindResults();
            for (int i = nStartPage; i <= nEndPage; ++i)
            {

                // A fresh result object per page keeps each page's match list separate.
                CFX_PageFindResult pageResult = new CFX_PageFindResult();
                if (SearchAPage(i, ref pageResult))
                {
                    allResult.m_PageFindResults.Add(pageResult);
                    allResult.m_bFind = true;
                }
            }
            if (allResult.m_bFind)
                szJsonResult = allResult.GetJsonResult();

            return allResult.m_bFind;
        }

        /// <summary>
        /// Records the page index and character count, then calls FindNext until it fails, adding
        /// each match whose start index is not negative. Each result keeps a text abstract, its
        /// start char and a clone of the cursor's rectangle list rather than the list the cursor
        /// holds.
        /// </summary>
        protected bool SearchAPage(int iPageIndex, ref CFX_PageFindResult page_result)
        {
            // Set before the fetch, so the index is recorded even when the page text can't be
            // loaded.
            page_result.m_nPageIndex = iPageIndex;

            CFX_TextPage pTextPage = CreateATextPage(iPageIndex);
            if (pTextPage == null)
                return false;

            page_result.m_nTotalCharCnt = pTextPage.GetStrSize();
            SCH_CONTEXT resultPos = pTextPage.FindFirst(m_SearchInfo);
            bool bFoundResult = false;
            while (true)
            {
                FINDRESULT result = new FINDRESULT();
                bool bFind = pTextPage.FindNext(ref resultPos, ref result);
                if (!bFind)
                {
                    break;
                }
                else
                {
                    bool bFindResult = false;
                    // A match with a negative start index is skipped, but the loop goes on to the
                    // next one.
                    if (result._nStartIndex >= 0)
                        bFindResult = true;
                    if (bFindResult)
                    {
                        bFoundResult = true;

                        CFX_FindResult findResult = new CFX_FindResult();
                        findResult.m_SearchText = pTextPage.GetFindTextAbstract(resultPos);
                        findResult.m_nStartCharIndex = result._nResultCharStartPos;
                        findResult.m_Rects = (System.Collections.ArrayList)resultPos._RectArray.Clone();
                        page_result.m_nResultList.Add(findResult);
                    }
                }
            }
            return bFoundResult;
        }

        /// <summary>
        /// Searches one page and picks which of its matches is current for a directional search;
        /// bDown is 1 for forward, and any other value means backward. The page is appended to
        /// all_result only when a match is selected. all_result.m_bFind is set as soon as the page
        /// has any match, even if the page is then rejected.
        /// </summary>
        protected bool SearchAPage(int iPageindex, ref CFX_AllFindResults all_result, ref CFX_PageFindResult page_result, int iStartCharIndex, int iCurPageIndex, int bDown)
        {
            bool bFind = false;
            bFind = SearchAPage(iPageindex, ref page_result);
            if (bFind)
            {
                all_result.m_bFind = true;
                if (bDown == 1)
                {
                    // Forward search on a later page, or when the start char is past the page's
                    // text, selects the page's first result. On the current page it selects the
                    // first result starting at or after iStartCharIndex.
                    if (iPageindex != iCurPageIndex || iStartCharIndex >= page_result.m_nTotalCharCnt)
                    {
                        page_result.m_nCurResultIndex = 0;
                    }
                    else
                    {
                        // With matches starting at chars 3, 10 and 25 and iStartCharIndex 12, this
                        // picks index 2 (char 25).
                        for (int i = 0; i < page_result.m_nResultList.Count; ++i)
                        {
                            CFX_FindResult result = (CFX_FindResult)page_result.m_nResultList[i];
                            if (result.m_nStartCharIndex >= iStartCharIndex)
                            {
                                page_result.m_nCurResultIndex = i;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Backward search on an earlier page, or from char 0 or below, selects the
                    // page's last result. On the current page it selects the last result starting
                    // at or before iStartCharIndex.
                    if (iPageindex != iCurPageIndex || iStartCharIndex <= 0)
                    {
                        page_result.m_nCurResultIndex = page_result.m_nResultList.Count - 1;
                    }
                    else
                    {
                        // With matches at chars 3, 10 and 25 and iStartCharIndex 12, this picks
                        // index 1 (char 10).
                        for (int i = page_result.m_nResultList.Count - 1; i >= 0; --i)
                        {
                            CFX_FindResult result = (CFX_FindResult)page_result.m_nResultList[i];
                            if (result.m_nStartCharIndex <= iStartCharIndex)
                            {
                                page_result.m_nCurResultIndex = i;
                                break;
                            }
                        }
                    }
                }
                if (page_result.m_nCurResultIndex < 0)
                {
                    // No result of the current page lies on the searched side of the start char,
                    // so the search goes on to the next page.
                    page_result.m_nResultList.Clear();
                    return false;
                }
                all_result.m_PageFindResults.Add(page_result);
            }
            return bFind;
        }

        /// <summary>
        /// Visits pages iStartPage..iEndPage, ascending for forward and descending for backward,
        /// and stops at the first page that yields a selected match. The same all_result and
        /// page_result are passed to every page it visits.
        /// </summary>
        protected bool SearchInRange(int iStartPage, int iEndPage, int iStartCharIndex, int iCurPageIndex, ref CFX_AllFindResults all_result, ref CFX_PageFindResult page_result, bool bDown)
        {
            bool bFind = false;
            int i = 0;
            if (bDown)
            {
                // Checking both bounds means a range reaching past m_nMaxSearchPageIndex stops at
                // it; the backward loop stops at m_nMinSearchPageIndex in the same way.
                for (i = iStartPage; i <= iEndPage && i <= m_nMaxSearchPageIndex; ++i)
                {
                    bFind = SearchAPage(i, ref all_result, ref page_result, iStartCharIndex, iCurPageIndex, 1);
                    if (bFind)
                    {
                        return true;
                    }
                }
            }
            else
            {
                for (i = iEndPage; i >= iStartPage && i >= m_nMinSearchPageIndex; --i)
                {
                    bFind = SearchAPage(i, ref all_result, ref page_result, iStartCharIndex, iCurPageIndex, 0);
                    if (bFind)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
