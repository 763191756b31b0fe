/*
 * Builds a page's text model from a JSON payload and searches it, converting between three kinds
 * of position: offsets in the assembled page string, page-wide item indexes of single characters,
 * and PDF-space rectangles. Init must run first, because it fills m_pTextObjectList and every
 * other method walks that list. GetPageText joins the objects' text and inserts a space or "\r\n"
 * where item or char indexes leave gaps. SearchText matches a query against that string with
 * NextIndex, maps the hit back to item indexes through GetIndexByCharIndex, and collects
 * rectangles with GetPDFRect. FindFirst builds the search context, and each FindNext call resumes
 * one character past the previous hit.
 */
using System;
using System.Collections;
using System.Drawing;

namespace Evviria.WebReader.Web.ConversionClient
{
    public class CFX_TextPage
    {
        /// <summary>
        /// Bit flags tested against SCH_INFO._dwFlags in FindFirst; both can be set at once.
        /// </summary>
        private const ulong FPDFTEXT_MATCHCASE = 1;
        private const ulong FPDFTEXT_MATCHWHOLEWORD = 2;

        /// <summary>
        /// Text objects in payload order. GetSize, GetPageText, GetPDFRect and GetIndexByCharIndex
        /// scan from the front and stop at the first object whose end reaches the wanted index, so
        /// their results depend on m_nObjIndex and m_nCharIndex rising along the list.
        /// </summary>
        public ArrayList m_pTextObjectList;

        /// <summary>
        /// Stays -1 until Init reads "pagenum".
        /// </summary>
        public int m_nPageIndex = -1;

        /// <summary>
        /// Set by Init to the last object's m_nCharIndex plus its text length plus one;
        /// GetIndexByCharIndex rejects char positions at or above it.
        /// </summary>
        public int m_nStrSize;

        public CFX_TextPage()
        {

            m_pTextObjectList = new ArrayList();

        }
        /// <summary>
        /// Initialize text page information.
        /// </summary>
        /// <param name="szJsonData"></param>
        /// <returns>true means successful.</returns>
        public bool Init(String szJsonData)
        {
            // The payload must be
            // {"pagenum":n,"texts":[{"li","oi","ci","cs":[[x,y,w,h,code],...]},...]}. A missing
            // key, a non-array where an array is needed, or a char entry without exactly five
            // values returns false, and any exception thrown while parsing or converting is caught
            // and also returns false. Objects appended before a failure stay in m_pTextObjectList.
            try
            {
                LitJson.JsonData jsonData = LitJson.JsonMapper.ToObject(szJsonData);
                if (jsonData == null)
                {
                    return false;
                }
                if (jsonData["pagenum"] != null)
                {
                    m_nPageIndex = Int32.Parse(jsonData["pagenum"].ToString());
                }
                else
                {
                    return false;
                }
                if (jsonData["texts"] != null)
                {
                    LitJson.JsonData textsData = jsonData["texts"];

                    if (textsData == null || textsData.GetJsonType() != LitJson.JsonType.Array)
                    {
                        return false;
                    }
                    foreach (LitJson.JsonData textobj in textsData)
                    {
                        if (textobj["li"] == null || textobj["ci"] == null || textobj["oi"] == null || textobj["cs"] == null)
                        {
                            return false;
                        }
                        if (textobj["cs"].GetJsonType() != LitJson.JsonType.Array)
                        {
                            return false;
                        }
                        CFX_TextObject txtObj = new CFX_TextObject();
                        // "li" is the line number, "oi" the item index of the object's first char
                        // across the page, and "ci" the offset of its text in the page string;
                        // GetPageText and GetIndexByCharIndex compare these between neighbouring
                        // objects to find gaps.
                        txtObj.m_nLineIndex = Int32.Parse(textobj["li"].ToString());
                        txtObj.m_nObjIndex = Int32.Parse(textobj["oi"].ToString());
                        txtObj.m_nCharIndex = Int32.Parse(textobj["ci"].ToString());
                        LitJson.JsonData charscode = textobj["cs"];
                        foreach (LitJson.JsonData charinfo in charscode)
                        {
                            if (charinfo.GetJsonType() != LitJson.JsonType.Array)
                            {
                                return false;
                            }
                            if (charinfo.Count != 5)
                            {
                                return false;
                            }
                            CFX_CharInfo char_info = new CFX_CharInfo();
                            // The first four values are the char's rectangle in PDF space; the
                            // point tests and GetPDFRect use these boxes unchanged.
                            char_info.m_fRect = new RectangleF((float)((double)charinfo[0]), (float)((double)charinfo[1]), (float)((double)charinfo[2]), (float)((double)charinfo[3]));
                            // The code is narrowed to 16 bits, and CFX_TextObject later turns it
                            // into a single char.
                            char_info.m_CharCode = (Int16)(Int32)charinfo[4];
                            txtObj.m_CharInfoArray.Add(char_info);
                        }
                        // This must run after the char array is filled, because it caches the
                        // object's text and sets m_bTrueText, which lets a whole-object
                        // GetCharCodeText return the cached string.
                        txtObj.Init();
                        m_pTextObjectList.Add(txtObj);
                    }
                    // If the texts array is empty, this index is -1 and the lookup throws, so the
                    // catch makes Init return false.
                    CFX_TextObject lastTxtObj = (CFX_TextObject)m_pTextObjectList[m_pTextObjectList.Count - 1];
                    // Example: a last object at char offset 40 with 5 chars of text gives 46.
                    m_nStrSize = lastTxtObj.m_nCharIndex + lastTxtObj.GetStrSize() + 1;
                }
                else
                {
                    return false;
                }



            }
            catch (Exception)
            {
                return false;
            }
            return true;


        }


        /**
		 * Get the index of which text object the point is in.
		 * @param pt mouse point
		 * @return the index of text object
		 */
        public int GetObjTextIndexByPoint(PointF pt)
        {
            // Returns the first object, in list order, whose union of char rectangles contains pt,
            // or -1; pt must be in the same PDF space as the char data.
            int size = m_pTextObjectList.Count;
            for (Int32 i = 0; i < size; i++)
            {
                if (((CFX_TextObject)m_pTextObjectList[i]).GetObjectPDFRect().Contains(pt))
                {
                    return i;
                }
            }
            return -1;
        }
        /**
		 * Get whole text index by device point in device space.
		 * @param pt pdf point
		 * @return the whole text index.
		 */
        public int GetIndexByPoint(PointF pt)
        {
            // Two-stage hit test: first the object, then the first char in it whose own box
            // contains pt. The result is the object's m_nObjIndex plus that char's offset. A point
            // inside the object's union box but between char boxes gives -1.
            int index = -1;
            index = GetObjTextIndexByPoint(pt);
            if (index == -1)
            {
                return -1;
            }
            int itemCnt = ((CFX_TextObject)m_pTextObjectList[index]).GetSize();
            int item_index = -1;
            for (int i = 0; i < itemCnt; ++i)
            {
                if (((CFX_TextObject)m_pTextObjectList[index]).GetObjectPDFRect(i, 1).Contains(pt))
                {
                    item_index = i;
                    break;
                }
            }
            if (item_index == -1)
            {
                return -1;
            }
            return ((CFX_TextObject)m_pTextObjectList[index]).m_nObjIndex + item_index;
        }
        /**
		 * Check whether a character is a WordInfo.
		 * @param ch a character
		 * @return whether a character is a WordInfo
		 */
        private bool IsWordInfo(char ch)
        {
            // Only char.IsLetter counts, so digits, spaces and punctuation all act as word breaks
            // when the abstract is cut.
            return char.IsLetter(ch);
        }
        /**
		 * Get abstract text of a search result.
		 * @param pFX_SCH search context struct pointer.
		 * @return the abstract text of a search result
		 */
        public string GetFindTextAbstract(SCH_CONTEXT pContext)
        {


            // _bCurResult is true only after a successful FindNext and is cleared by FindFirst and
            // by a failed FindNext, so a stale context yields "".
            if (pContext._bCurResult)
            {
                int nStartPos = pContext._nResultCharStartPos;
                string pageText = this.GetPageText();

                if (pageText.Equals(String.Empty))
                {
                    return "";
                }
                // Each "\r\n" becomes two spaces, which keeps the length the same, so offsets
                // found in pageText can be used in singleLineText without change.
                String singleLineText = pageText.Replace("\r\n", "  ");
                if (pageText.Length <= nStartPos)
                {
                    return "";
                }
                int startCharIndex = 0;
                // Walks back from the match start to the nearest non-letter. If the match start is
                // itself a non-letter, the abstract starts there; if the match start has no
                // non-letter at or before it, the abstract starts at 0.
                for (int i = nStartPos; i >= 0; i--)
                {
                    if (!IsWordInfo(pageText[i]))
                    {
                        startCharIndex = i;
                        break;
                    }
                }
                int nPageTextCount = pageText.Length;
                int n = 0;
                int endcharIndex = nPageTextCount;
                // Counts non-letters from the match start onward, including the start itself, and
                // stops at the twelfth, so the abstract covers about a dozen words. If fewer are
                // found, it runs to the end of the page.
                for (int i = nStartPos; i < nPageTextCount; ++i)
                {
                    if (!IsWordInfo(pageText[i]))
                    {
                        ++n;
                    }
                    if (n == 12)
                    {
                        endcharIndex = i;
                        break;
                    }
                }

                // The abstract runs from the last non-letter at or before the match's start up to
                // the twelfth non-letter from the match's start, or to the end of the page.
                int nCount = endcharIndex - startCharIndex;
                String abstractText = singleLineText.Substring(startCharIndex, nCount);

                // Trim drops the spaces at the edges, and the replace turns each pair of spaces,
                // including those left by line breaks, into one.
                abstractText = abstractText.Trim();

                abstractText = abstractText.Replace("  ", " ");
                return abstractText;

            }
            else
            {
                return "";
            }

        }
        /**
         * Get form char index by a point.
         * @param posx  point position x in device space
         * @param posy  point position y in device space
         * @return  char index
         */
        public int GetFindPos(float posx, float posy)
        {
            // Maps a point to an item index. A miss returns 0, the same as a hit on the first
            // char.
            PointF pt = new PointF(posx, posy);
            int result = GetIndexByPoint(pt);
            if (result >= 0)
            {
                return result;
            }
            return 0;
        }
        public SCH_CONTEXT FindFirst(SCH_INFO info)
        {

            SCH_CONTEXT context = new SCH_CONTEXT();
            // Each flag bit is turned into its own bool on the context.
            if ((info._dwFlags & FPDFTEXT_MATCHCASE) != 0)
            {
                context._bMatchCase = true;
            }
            else
            {
                context._bMatchCase = false;
            }
            if ((info._dwFlags & FPDFTEXT_MATCHWHOLEWORD) != 0)
            {
                context._bMatchWholeWord = true;
            }
            else
            {
                context._bMatchWholeWord = false;
            }
            // Search starts at position 0. _bCurResult starts false, so GetFindTextAbstract
            // returns "" until FindNext finds a hit.
            context._RectArray.Clear();
            context._csFindWhat = info._szFindWhat;
            context._nSearchPos = 0;
            context._nResultCharStartPos = -1;
            context._nResultItemStartPos = -1;
            context._nResultItemEndPos = -1;
            context._nSearchPos = 0;
            context._bCurResult = false;
            context._nSearchPos = 0;
            return context;
        }

        public bool FindNext(ref SCH_CONTEXT pContext, ref FINDRESULT Result)
        {
            // Per-call results are cleared first, so rectangles from an earlier hit never survive
            // a miss.
            pContext._RectArray.Clear();
            pContext._nResultItemEndPos = -1;
            pContext._nResultItemStartPos = -1;
            // After a hit, the search resumes one char past its start, so overlapping hits are
            // found: searching "aa" in "aaa" hits at 0 and then at 1.
            if (pContext._nResultCharStartPos != -1)
            {
                pContext._nSearchPos = pContext._nResultCharStartPos + 1;
            }
            // On a miss, SearchText leaves the result positions at -1 and _bCurResult is cleared,
            // and Result is left as it was.
            if (!FPDF_FindPage(ref pContext))
            {
                pContext._bCurResult = false;
                return false;
            }
            // Result gets item indexes for start and end, which GetPDFRect and hit tests use, plus
            // the char offset in the page string.
            Result._nStartIndex = pContext._nResultItemStartPos;
            Result._nEndIndex = pContext._nResultItemEndPos;
            Result._nResultCharStartPos = pContext._nResultCharStartPos;
            pContext._bCurResult = true;
            return true;
        }
        public bool FPDF_FindPage(ref SCH_CONTEXT pContext)
        {
            bool find = false;
            if (SearchText(ref pContext))
            {
                find = true;
            }
            return find;
        }
        /// <summary>
        /// Scans S for T from pos and allows a few differences between the page text and the query.
        /// On success, start_Pos is where T[0] matched and end_Pos is where T's last char matched,
        /// both as S offsets. After a mismatch, the scan restarts one char past the last start.
        /// </summary>
        public bool NextIndex(String S, String T, int pos, ref Int32 start_Pos, ref Int32 end_Pos)
        {
            int index = pos;
            int i = 0;
            int n = S.Length;
            int m = T.Length;
            start_Pos = index;
            while (index < n && i < m)
            {
                S[index].ToString(); T[i].ToString();
                // A pair matches when the chars are equal, when a space in T meets either half of
                // "\r\n", or when a space at T's first or last position meets any char outside A-Z
                // and a-z. The last case only occurs with whole-word padding, since SearchText
                // trims the query.
                if (S[index] == T[i] ||
                    (S[index] == '\r' && index < n - 1 && S[index + 1] == '\n' && T[i] == ' ') ||//"\r\n" caused by \r
                    (S[index] == '\n' && index > 0 && S[index - 1] == '\r' && T[i] == ' ') ||//"\r\n" caused by \n
                    ((i == 0 || (i == m - 1)) && T[i] == ' ' && (S[index] < 'a' || S[index] > 'z') && (S[index] < 'A' || S[index] > 'Z'))
                    )
                {
                    if (i == 0)
                    {
                        start_Pos = index;
                    }
                    index++;
                    i++;
                }
                else if (i != 0 && (S[index] == '-'))
                {
                    index++;
                }
                else
                {
                    // Partway through a match, a "\r\n" in S that T does not expect is skipped, so
                    // a query can match text split across lines: T "ab cd" against S "ab\r\ncd"
                    // matches the space to '\r', and this skips the '\n'. When only the padded
                    // leading space has matched, the break falls through and the match restarts.
                    if (i != 0 && S[index] == '\r' && index < n - 1 && S[index + 1] == '\n')
                    {
                        //After we add "\r\n", it's OK if it doesn't match currently.
                        if (i - 1 == 0 && T[i - 1] == ' ')//To see if the added ' ' in 'T' match a "\r\n" in 'S'.
                        {
                        }
                        else
                        {
                            index++;
                            continue;
                        }
                    }
                    if (i != 0 && S[index] == '\n' && index > 0 && S[index - 1] == '\r')
                    {
                        //After we add "\r\n", it's OK if it doesn't match currently.
                        if (i - 1 == 0 && T[i - 1] == ' ')//To see if the added ' ' in 'T' match "\r\n" in 'S'. 
                        {
                        }
                        else
                        {
                            index++;
                            continue;
                        }
                    }
                    // An extra space in S after a matched space in T is skipped, because
                    // SearchText reduces double spaces in the query to one. i > 1 keeps the padded
                    // leading space out of this case.
                    if (S[index] == ' ' && i > 1 && T[i - 1] == ' ')//if there a two spaces in a row, JSON strings may ignore one space.
                    {
                        index++;
                    }
                    else
                    {
                        // Restart the attempt one char after the previous start, with T back at
                        // its beginning.
                        start_Pos = start_Pos + 1;
                        index = start_Pos;
                        i = 0;
                    }
                }
            }
            // Success needs all of T to be used up; reaching the end of S first returns false.
            if (i >= m)
            {
                end_Pos = index - 1;
            }
            else
            {
                return false;
            }
            return true;
        }
        public bool SearchText(ref SCH_CONTEXT SCHContext)
        {
            // Results are cleared first, so a failed search leaves all three positions at -1.
            SCHContext._nResultCharStartPos = -1;
            SCHContext._nResultItemStartPos = -1;
            SCHContext._nResultItemEndPos = -1;
            if (m_pTextObjectList == null)
            {
                return false;
            }
            String PageText = GetPageText();
            if (PageText.Equals(String.Empty))
            {
                return false;
            }
            //space insensitive
            if (!SCHContext._bMatchCase)
            {
                // Both the page text and the query are lowercased only when matching ignores case.
                PageText = PageText.ToLower();
            }
            String sFindWhat = SCHContext._csFindWhat;
            sFindWhat = sFindWhat.Trim();

            //let 'SCHContext._csFindWhat' be small case if the search flag is not 'match case'
            if (!SCHContext._bMatchCase)
            {
                sFindWhat = sFindWhat.ToLower();
            }
            // Double spaces in the query become single ones, which NextIndex's skipping of extra
            // spaces in S relies on.
            sFindWhat = sFindWhat.Replace("  ", " ");

            if (SCHContext._bMatchWholeWord)
            {
                // Whole-word search pads both strings with a space. NextIndex lets the padded
                // spaces match any non-letter or the added page-edge space, so the word cannot sit
                // inside a longer run of letters.
                sFindWhat = ' ' + sFindWhat + ' ';
                PageText = ' ' + PageText + ' ';
            }
            Int32 start_Pos = -1, end_Pos = -1;
            bool hasNext = NextIndex(PageText, sFindWhat, SCHContext._nSearchPos, ref start_Pos, ref end_Pos);
            if (!hasNext)
            {
                return false;
            }
            if (SCHContext._bMatchWholeWord)
            {
                // Example: in " abc def " the query " def " matches from 4 to 8. Because of the
                // leading page pad, offset 4 is "def"'s real start in "abc def", and 8 - 2 = 6 is
                // its real last char.
                end_Pos = end_Pos - 2;
            }
            int result_start_charindex = start_Pos;
            int result_end_charindex = end_Pos;
            // Converts page-string offsets into item indexes; an offset at or above m_nStrSize
            // gives -1.
            int result_start = GetIndexByCharIndex(result_start_charindex);
            int result_end = GetIndexByCharIndex(result_end_charindex);

            SCHContext._nResultCharStartPos = result_start_charindex;
            SCHContext._nResultItemStartPos = result_start;
            SCHContext._nResultItemEndPos = result_end;

            // The positions are already stored on the context, even when this returns false.
            if (result_end == -1 || result_start == -1)
            {
                return false;
            }
            ArrayList rectArray = new ArrayList();
            // The count includes both ends. GetPDFRect adds one union rectangle for each text
            // object the match covers.
            GetPDFRect(result_start, result_end - result_start + 1, ref rectArray);
            if (rectArray.Count == 0)
            {

                return false;
            }
            SCHContext._RectArray.Clear();
            SCHContext._RectArray = (ArrayList)rectArray.Clone();
            return true;
        }
        /**
		 * Get the device rectangle of the specified text characters, to convert device rectangle to PDF rectangle, please call ConvertDeviceRectToPDFRect.
		 * @param obj_index the start char index of the whole text items.
		 * @param count The num of character to  be  read, if parameter is -1, read to the end of items.
		 * @param rect_array a array save the device rectangle of the specified text characters.
		 * @return the PDF space rectangle of the specified text characters
		 */
        public int GetPDFRect(int obj_index, int count, ref ArrayList rect_array)
        {
            // Walks the objects the same way GetPageText does, but adds one rectangle per object
            // part in range instead of text, and returns how many it added. Item gaps between
            // objects count as one slot and have no rectangle.
            int ObjCount = GetSize();
            if (obj_index < 0 || obj_index >= ObjCount || count <= 0)
            {
                return 0;
            }
            if (obj_index + count > ObjCount)
            {
                count = ObjCount - obj_index;
            }
            int index = obj_index;
            int rect_item_index = -1, item_start_index = -1;
            int nTextObjCount = m_pTextObjectList.Count;
            int i;
            for (i = 0; i < nTextObjCount; ++i)
            {
                CFX_TextObject pTextObj = (CFX_TextObject)m_pTextObjectList[i];
                int end = pTextObj.m_nObjIndex + pTextObj.GetSize() - 1;
                // Uses the first object whose last item reaches obj_index. If obj_index falls in
                // the gap slot before that object, the walk starts at the object's first char and
                // uses up one count for the gap.
                if (index <= end)
                {
                    rect_item_index = i;
                    item_start_index = index - pTextObj.m_nObjIndex;
                    if (item_start_index >= 0)
                    {
                        break;
                    }

                    item_start_index = 0;
                    --count;
                    break;
                }
            }
            int item_index = rect_item_index;
            int item_begin = item_start_index;
            int rectCount = 0;
            while (count > 0)
            {
                // Running past the last object returns 0, even if rect_array already holds
                // rectangles from this call.
                if (item_index >= nTextObjCount)
                {
                    return 0;
                }

                CFX_TextObject pTextObj = (CFX_TextObject)m_pTextObjectList[item_index];
                int TextObjSize = pTextObj.GetSize();
                int item_num = TextObjSize - item_begin;
                // GetObjectPDFRect caps count at the object's remaining chars, so this is the
                // union of this object's part of the range.
                RectangleF rect = pTextObj.GetObjectPDFRect(item_begin, count);

                rect_array.Add(rect);
                ++rectCount;
                count -= item_num;
                // Example: A holds items 0-2 and B starts at 4. GetPDFRect(0,6) adds A's box
                // (count 3), uses one count on the gap (count 2), then adds B's box (count 0), and
                // returns 2.
                if (count > 0 && item_index < nTextObjCount - 1)
                {
                    int curObjendObjIndex = pTextObj.m_nObjIndex + TextObjSize - 1;
                    int nextObjIndex = ((CFX_TextObject)m_pTextObjectList[item_index + 1]).m_nObjIndex;
                    if (nextObjIndex - curObjendObjIndex != 1)
                    {
                        --count;
                    }

                }


                ++item_index;
                item_begin = 0;



            }

            return rectCount;
        }
        /// <summary>
        /// Maps an offset in the page string to an item index. Example: A at char 0 "abc" with
        /// items 0-2, and B at char 4 "de" with items 4-5 on the same line. Offset 5 gives 4 + 1 =
        /// 5, and offset 3, the space, gives 4 - 1 = 3.
        /// </summary>
        public int GetIndexByCharIndex(int char_index)
        {
            if (char_index >= m_nStrSize)
            {
                return -1;
            }

            int nTextObjCount = m_pTextObjectList.Count;
            int i;
            for (i = 0; i < nTextObjCount; ++i)
            {
                CFX_TextObject pTextObj = (CFX_TextObject)(m_pTextObjectList[i]);
                int nEndIndex = pTextObj.m_nCharIndex + pTextObj.GetStrSize() - 1;
                if (char_index <= nEndIndex)
                {
                    // The offset falls in a separator that GetPageText put before this object. A
                    // line break maps to the object's first item, and a same-line space maps to
                    // the gap slot just before it.
                    if (char_index < pTextObj.m_nCharIndex)
                    {
                        //beginning of item
                        if (i > 0
                            && pTextObj.m_nLineIndex
                            != ((CFX_TextObject)m_pTextObjectList[i - 1]).m_nLineIndex)
                        {
                            //first char, change line
                            return pTextObj.m_nObjIndex;
                        }
                        else
                        {
                            return pTextObj.m_nObjIndex - 1;
                        }
                    }
                    // GetOBjectIndex turns the text offset inside the object into a char index by
                    // adding up each char's text length.
                    int nItemPos = char_index - pTextObj.m_nCharIndex;

                    return (pTextObj.m_nObjIndex +
                        pTextObj.GetOBjectIndex(nItemPos));
                }

            }

            // An offset past every object but below m_nStrSize lands here and gives 0.
            return 0;
        }
        /**
		 * Get length of the whole page text.
		 * @return length of the whole page text.
		 */
        public int GetStrSize()
        {
            return m_nStrSize;
        }
        /**
		 * Get the entire char count in text page.
		 * @return the entire char count in text page.
		 */
        public int GetSize()
        {
            // Counts item slots, including gap slots between objects, as the last object's first
            // item index plus its char count.
            int size = m_pTextObjectList.Count;
            if (size == 0)
            {
                return 0;
            }
            return ((CFX_TextObject)m_pTextObjectList[size - 1]).m_nObjIndex + ((CFX_TextObject)m_pTextObjectList[size - 1]).GetSize();
        }
        /**
		 * Get whole page text.
		 * @return whole page text.
		 */
        public string GetPageText()
        {
            int nCount = m_pTextObjectList.Count;
            if (nCount == 0)
            {
                return "";
            }
            return GetPageText(0, GetSize());
        }
        /**
		 * Get a part of page text.
		 * @param obj_index the char position in the whole text page.
		 * @param count the characters count to be fetched.
		 * @return a part of page text.
		 */
        public string GetPageText(int obj_index, int count)
        {
            // Rebuilds text for an item range. Each object adds its chars, a same-line item gap
            // adds a space that uses up one count, and a line change adds "\r\n" that uses up
            // none.
            int nCount = GetSize();
            if (obj_index < 0 || obj_index >= nCount || count <= 0)
            {
                return "";
            }
            if (obj_index + count > nCount)
            {
                count = nCount - obj_index;
            }
            int index = obj_index;
            int text_item_index = -1, item_start_index = -1;
            int nTextObjCount = m_pTextObjectList.Count;
            string text_str = "";
            int i;
            for (i = 0; i < nTextObjCount; ++i)
            {
                CFX_TextObject pTextObj = (CFX_TextObject)m_pTextObjectList[i];
                int end = pTextObj.m_nObjIndex + pTextObj.GetSize() - 1;
                // As in GetPDFRect, a start in the gap before an object gives a leading space that
                // uses up one count.
                if (index <= end)
                {
                    text_item_index = i;
                    item_start_index = index - pTextObj.m_nObjIndex;
                    if (item_start_index >= 0)
                    {
                        break;
                    }
                    item_start_index = 0;
                    text_str = " ";
                    --count;
                    break;
                }
            }
            int tpos = text_item_index;
            int item_begin = item_start_index;
            while (count > 0)
            {
                if (tpos >= nTextObjCount)
                {
                    return "";
                }

                CFX_TextObject pTextObj = (CFX_TextObject)m_pTextObjectList[tpos];
                int TextObjSize = pTextObj.GetSize();
                int item_num = TextObjSize - item_begin;
                // GetCharCodeText caps count at this object's remaining chars.
                String str = pTextObj.GetCharCodeText(item_begin, count);
                text_str = text_str + str;

                count -= item_num;

                if (count > 0 && tpos != nTextObjCount - 1)
                {
                    CFX_TextObject pCurObj = pTextObj;
                    CFX_TextObject pNextObj = (CFX_TextObject)m_pTextObjectList[tpos + 1];
                    int nextObjIndex = pNextObj.m_nObjIndex;
                    int nextObjLineIndex = pNextObj.m_nLineIndex;
                    int curObjLineIndex = pCurObj.m_nLineIndex;
                    int curObjendObjIndex = pCurObj.m_nObjIndex + pCurObj.GetSize() - 1;

                    // "\r\n" is added between lines only when the two objects' text offsets are
                    // not adjacent. Example: A items 0-2 "abc" and B at item 4 "de" on the same
                    // line give "abc de" for GetPageText(0,6).
                    if (nextObjLineIndex != curObjLineIndex)
                    {
                        int nextObjCharIndex = pNextObj.m_nCharIndex;
                        int curObjCharEndIndex = pCurObj.m_nCharIndex + pCurObj.GetStrSize() - 1;
                        if (nextObjCharIndex - curObjCharEndIndex != 1)
                        {
                            text_str += "\r\n";
                        }
                    }
                    else if (nextObjIndex - curObjendObjIndex != 1)
                    {

                        text_str = text_str + " ";
                        count--;
                    }

                }


                ++tpos;
                item_begin = 0;

            }
            return text_str;
        }
    }
}
