using System;
using System.Runtime.Serialization;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// Class that defines a request for the manifest (page list and document properties) of a
    /// document.
    /// </summary>
    [DataContract]
    public class DocMainfestRequest : AbstractConversionRequest
    {
        [DataMember]
        public string PDFPassword;

        /// <summary>
        /// Whether the conversion also starts the background job that converts every page.
        /// </summary>
        [DataMember]
        public bool IsBatchCreateEnable;

        /// <summary>
        /// The query string is "mainfest" whatever the password, so the cached manifest marks the
        /// document's cache folder and the task is found again with an empty password.
        /// </summary>
        public DocMainfestRequest(BaseDocument baseDoc, string pdfPassword, bool isBatchCreateEnable, bool addToCache)
        {
            Type = ConversionType.GetDocMainfest;
            BaseDoc = baseDoc;
            QueryString = "mainfest";
            PDFPassword = pdfPassword;
            IsBatchCreateEnable = isBatchCreateEnable;
            AddToCache = addToCache;
        }
    }
}
