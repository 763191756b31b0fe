/*
 * Builds a serializable request for the text of one page. It sets the conversion type, document
 * and page index, and uses "pagetext_" plus the index as both query string and local file name, so
 * page 3 becomes "pagetext_3" in both.
 */
using System;
using Evviria.WebReader.Common.Intergration;
using System.Runtime.Serialization;

namespace Evviria.WebReader.Conversion.Framework
{
    [DataContract]
    public class PageTextRequest : AbstractConversionRequest
    {
        [DataMember]
        private int _pageIndex;

        [DataMember]
        public string PDFPassword;


        public PageTextRequest(BaseDocument baseDoc, 
            int pageIndex,  string pdfPassword, bool addToCache)
        {
            this.Type = ConversionType.GetPageText;
            this.BaseDoc = baseDoc;
            this._pageIndex = pageIndex;
            this.QueryString = "pagetext_" + _pageIndex.ToString();
            this.PDFPassword = pdfPassword;
            this.AddToCache = addToCache;

            // A non-empty PDF password turns caching off whatever addToCache was, so text read
            // with a password is not marked for caching.
            if (!string.IsNullOrEmpty(PDFPassword))
            {
                this.AddToCache = false;
            }
        }


        public override string GetLocalFileName()
        {
            return "pagetext_" + _pageIndex.ToString();
        }

        public int PageIndex
        {
            get { return _pageIndex; }
        }
    }
}
