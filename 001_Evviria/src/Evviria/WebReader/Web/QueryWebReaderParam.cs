/*
 * Holds the query-string key names the web reader uses, such as fileid and lang, as static
 * read-only strings; an instance carries no state.
 */
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Intergration.Sharepoint;
using System.Web;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Intergration.Sharepoint.Helper;


namespace Evviria.WebReader.Web
{
	public class QueryWebReaderParam
	{
		public QueryWebReaderParam()
		{
		}
        public static readonly string m_key_fileid = "fileid";
        public static readonly string m_key_unencrypt_fileid = "d";
        public static readonly string m_key_lang = "lang";
        public static readonly string m_key_pishow = "pi";
	}
}
