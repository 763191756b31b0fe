/*
 * Carries a text search result as a single string, which stays null until a caller sets it.
 */
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common;
using Evviria.WebReader.Web.Common;
using Evviria.WebReader.Conversion.Framework;
using System.Web.SessionState;
using System.Web;

namespace Evviria.WebReader.Web.ConversionClient
{
    public class SearchTextResult
    {
        public string SearchResult;
        public SearchTextResult()
        {
            this.SearchResult = null;
        }
    }
}
