/*
 * Cache entry for a SharePoint document view, keyed by document id plus query string. The site and
 * web ids are stored only for callers to read. The key is built once in the constructor and
 * returned by ID. The cache folder name uses the document id alone, so every query-string variant
 * of one document shares a folder.
 */
using System.Text;
using Evviria.WebReader.Common.Intergration;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    public class SharepointCacheItem : BaseCacheItem
    {
        private string _siteId;
        private string _webId;
        private string _docId;
        private string _queryString;

        private string _uniqueId;

        public SharepointCacheItem(
            string srcSiteId, string srcWebId, string docId, string queryString)
        {
            _siteId = srcSiteId;
            _webId = srcWebId;
            _docId = docId;
            _queryString = queryString;
            _uniqueId = SharepointCacheItem.GetUniqueCacheID(docId, queryString);
        }

        public SPFile FetchSPFile()
        {
            return null;
        }

        /// <summary>
        /// Plain concatenation with no separator: docId "abc" with queryString "srcpdf" gives
        /// "abcsrcpdf".
        /// </summary>
        public static string GetUniqueCacheID(string docId, string queryString)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(docId);
            builder.Append(queryString);
            return builder.ToString();
        }

        public static string GetCacheFolderName(string docId, string queryString)
        {
            // queryString is ignored here, unlike in GetUniqueCacheID.
            return docId;
        }

        public override string ID
        {
            get
            {
                return _uniqueId;
            }
        }
        public string WebID
        {
            get
            {
                return _webId;
            }
        }
        public string SiteID
        {
            get
            {
                return _siteId;
            }
        }
        public string DocumentID
        {
            get
            {
                return _docId;
            }
        }
        public string QueryString
        {
            get
            {
                return _queryString;
            }
        }


    }
}
