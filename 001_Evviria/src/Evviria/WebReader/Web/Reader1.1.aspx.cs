/*
 * Passes query-string values to the client page on its first load. Page_Load reads the file id
 * and, only when it is present, the language, pishow and unencrypted file id values, turning each
 * into a JavaScript statement that fills the element with the same id. QueryString supplies each
 * value trimmed, or null, and the finished script is sent through Utility.WriteJsToClient.
 */
using System;
using System.Web;
using System.Text;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Evviria.WebReader.Web.Common;

namespace Evviria.WebReader.Web
{
    /// <summary>
    /// Class Reader1_1: send parameter to Reader
    /// </summary>
    public class Reader1_1 : System.Web.UI.Page
    {
    	/// <summary>
        /// form1
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm form1;

        /// <summary>
        /// Page_Load
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void Page_Load(object sender, System.EventArgs e)
        {
            if (!this.IsPostBack)
            {
                StringBuilder strScript = new StringBuilder();

                // The fileid statement is always appended, but the script is only written when the
                // id is non-empty, so a missing or blank fileid sends no script at all.
                string szfileid = QueryString(QueryWebReaderParam.m_key_fileid);
                // JavaScriptStringEncode escapes quotes and backslashes so the value cannot end
                // the single-quoted literal; for fileid=abc this appends
                // document.getElementById('fileid').value='abc';.
                strScript.Append("document.getElementById('fileid').value='" + HttpUtility.JavaScriptStringEncode(szfileid) + "';");
                if (!string.IsNullOrEmpty(szfileid))
                {
                    string szlang = QueryString(QueryWebReaderParam.m_key_lang);
                    if (!string.IsNullOrEmpty(szlang))
                    {
                        strScript.Append("document.getElementById('lang').value='" + HttpUtility.JavaScriptStringEncode(szlang) + "';");
                    }

                    string szpishow = QueryString(QueryWebReaderParam.m_key_pishow);
                    if (!string.IsNullOrEmpty(szpishow))
                    {
                        strScript.Append("document.getElementById('pishow').value='" + HttpUtility.JavaScriptStringEncode(szpishow) + "';");
                    }

                    string szdocid = QueryString(QueryWebReaderParam.m_key_unencrypt_fileid);
                    if (!string.IsNullOrEmpty(szdocid))
                    {                        
                        strScript.Append("document.getElementById('docid').value='" + HttpUtility.JavaScriptStringEncode(szdocid) + "';");
                    }

                    string szScript = strScript.ToString();
                    Utility.WriteJsToClient(this, szScript);
                }
            }
        }

        /// <summary>
        /// Get the value from QueryString
        /// </summary>
        /// <param name="szKey"></param>
        /// <returns></returns>
        protected string QueryString(string szKey)
        {
            // Returns null when the key is absent and a trimmed string otherwise, so ' x ' becomes
            // 'x' and an all-space value becomes empty, which the IsNullOrEmpty checks in
            // Page_Load then skip.
            if (System.Web.HttpContext.Current.Request.QueryString[szKey] != null)
            {
                return System.Web.HttpContext.Current.Request.QueryString[szKey].ToString().Trim();
            }

            return null;
        }
    }
}
