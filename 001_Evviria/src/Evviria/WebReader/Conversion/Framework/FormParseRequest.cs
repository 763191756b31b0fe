/*
 * Describes a request to parse the form on one page of a document, sent over the WCF data
 * contract. The constructor stores the page index and data name, derives the query string key from
 * them, and keeps the caller's caching choice only when no PDF password is given. GetLocalFileName
 * builds the same text as the key, so the local file name and the cache key match.
 */
using System;
using System.Runtime.Serialization;

using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    [DataContract]
    public class FormParseRequest : AbstractConversionRequest
    {
        [DataMember]
        private int _pageIndex;
        [DataMember]
        private string _dataName;
        [DataMember]
        public string PDFPassword;
        // Methods
        public FormParseRequest(BaseDocument baseDoc, int pageIndex, string dataName, string pdfPassword, bool addToCache)
        {
            this.Type = ConversionType.FormParse;
            this.BaseDoc = baseDoc;
            _pageIndex = pageIndex;
            _dataName = dataName;
            // Page 3 with data name fields gives formpage3_fields.
            QueryString = "formpage" + _pageIndex.ToString() + "_" + dataName;
            PDFPassword = pdfPassword;
            AddToCache = addToCache;
            // Any non-empty password forces AddToCache to false, overriding the argument.
            if (!string.IsNullOrEmpty(PDFPassword))
            {
                AddToCache = false;
            }
        }

        public override string GetLocalFileName()
        {
            return "formpage" + _pageIndex.ToString() + "_" + _dataName;
        }

        // Properties
        public int PageIndex
        {
            get
            {
                return _pageIndex;
            }
        }

        public string DataName
        {
            get
            {
                return _dataName;
            }
        }
    }
}
