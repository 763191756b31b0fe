/*
 * Holds search hits at three levels and writes the top level as JSON: a CFX_FindResult per match,
 * a CFX_PageFindResult per page, and CFX_AllFindResults for the document. GetJsonResult walks
 * m_PageFindResults and then each page's m_nResultList, casting entries to CFX_PageFindResult,
 * CFX_FindResult and RectangleF, so the lists must hold only those types.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Text;
using LitJson;

namespace Evviria.WebReader.Web.ConversionClient
{
    //Search results of one text object.
    public class CFX_FindResult
    {
        /// <summary>
        /// Boxed RectangleF values for one match, each written as [x, y, width, height], the same
        /// order as the char boxes CFX_TextPage.Init reads.
        /// </summary>
        public ArrayList m_Rects;
        public String m_SearchText = "";
        /// <summary>
        /// Written as "startchar_index"; -1 until a caller sets it.
        /// </summary>
        public int m_nStartCharIndex = -1;
    }
    //Search results of pdf page.
    public class CFX_PageFindResult
    {
        /// <summary>
        /// Holds CFX_FindResult entries; its count is written as "resultcnt".
        /// </summary>
        public ArrayList m_nResultList;
        public int m_nPageIndex = -1;
        /// <summary>
        /// Written as "charcnt"; this class only sets the default of -1.
        /// </summary>
        public int m_nTotalCharCnt = -1;
        /// <summary>
        /// Written as "curindex"; -1 until a caller picks a current result.
        /// </summary>
        public int m_nCurResultIndex = -1;
        public CFX_PageFindResult()
        {
            m_nResultList = new ArrayList();
        }
    }
    //Serch results of PDF document.
    public class CFX_AllFindResults
    {
        public bool m_bFind;
        public ArrayList m_PageFindResults;
        public CFX_AllFindResults()
        {
            m_PageFindResults = new ArrayList();
        }
        /// <summary>
        /// Writes {"find",
        /// "pages":[{"pagenum","charcnt","curindex","resultcnt","results":[{"text","startchar_index","rects"}]}]}.
        /// </summary>
        public string GetJsonResult()
        {
            // When nothing was found or no pages were added, the result is an empty string rather
            // than JSON with "find" set to false.
            if (!this.m_bFind || m_PageFindResults.Count <= 0)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            JsonWriter writer = new JsonWriter(sb);
            writer.WriteObjectStart();
            writer.WritePropertyName("find");
            writer.Write(this.m_bFind);
            writer.WritePropertyName("pages");
            writer.WriteArrayStart();
            for (int i = 0; i < m_PageFindResults.Count; ++i)
            {
                writer.WriteObjectStart();
                CFX_PageFindResult pResult = (CFX_PageFindResult)m_PageFindResults[i];
                writer.WritePropertyName("pagenum");
                writer.Write(pResult.m_nPageIndex);
                writer.WritePropertyName("charcnt");
                writer.Write(pResult.m_nTotalCharCnt);
                writer.WritePropertyName("curindex");
                writer.Write(pResult.m_nCurResultIndex);
                writer.WritePropertyName("resultcnt");
                writer.Write(pResult.m_nResultList.Count);
                writer.WritePropertyName("results");
                writer.WriteArrayStart();
                for (int j = 0; j < pResult.m_nResultList.Count; ++j)
                {
                    CFX_FindResult findResult = (CFX_FindResult)pResult.m_nResultList[j];
                    writer.WriteObjectStart();
                    writer.WritePropertyName("text");
                    // "text" is always written as an empty string; m_SearchText is not used here.
                    writer.Write("");
                    writer.WritePropertyName("startchar_index");
                    writer.Write(findResult.m_nStartCharIndex);
                    writer.WritePropertyName("rects"); // A array to save rectangle.
                    writer.WriteArrayStart();
                    for (int r = 0; r < findResult.m_Rects.Count; ++r)
                    {
                        RectangleF rectf = (RectangleF)findResult.m_Rects[r];
                        writer.WriteArrayStart();
                        writer.Write((double)rectf.X);
                        writer.Write((double)rectf.Y);
                        writer.Write((double)rectf.Width);
                        writer.Write((double)rectf.Height);
                        writer.WriteArrayEnd();
                    }
                    writer.WriteArrayEnd();
                    writer.WriteObjectEnd();
                }
                writer.WriteArrayEnd();
                writer.WriteObjectEnd();
            }
            writer.WriteArrayEnd();
            writer.WriteObjectEnd();
            return sb.ToString();
        }
    }
}
