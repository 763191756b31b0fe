using System;
using System.Runtime.Serialization;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// The conversion request related to the bookmarks of the base document.
    /// </summary>
    [DataContract]
    public class DocBookmarksRequest : AbstractConversionRequest
    {
        /// <summary>
        /// Initialize a new instance of DocBookmarksRequest class.
        /// </summary>
        /// <param name="baseDoc">Reference to the BaseDocument object.</param>
        /// <param name="pdfPassword">The password used to open the pdfdocument.</param>
        /// <param name="addToCache">Indicate whether the conversion result should be cached.</param>
        public DocBookmarksRequest(BaseDocument baseDoc, String pdfPassword, bool addToCache)
        {
            // The query string "bookmark" makes the cache key "<version>_bookmark", so all
            // bookmark requests for one document version share a single cache entry.
            this.Type = ConversionType.GetBookmarks;
            this.BaseDoc = baseDoc;
            this.QueryString = "bookmark";
            this.PDFPassword = pdfPassword;
            this.AddToCache = addToCache;
            // A password always overrides the caller's addToCache. Only a null or empty password
            // keeps the value that was passed in.
            if (!string.IsNullOrEmpty(this.PDFPassword))
                //Do not save to the server cache if password is set.
                this.AddToCache = false;
        }

        /// <summary>
        /// The password for opening the PDF file if has.
        /// </summary>
        [DataMember]
        public String PDFPassword;

        /// <summary>
        /// Create the local file name according to the request parameters.
        /// </summary>
        public override string GetLocalFileName()
        {
            // This is a fixed name with no page or password in it, matching the single shared
            // bookmark entry.
            return "bookmark";
        }
    }
}
