using System;
using System.Runtime.Serialization;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// Class that defines a request for the annotations of a document.
    /// </summary>
    [DataContract]
    public class DocAnnotsRequest:AbstractConversionRequest
    {
        [DataMember]
        public string PDFPassword;
      

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="baseDoc">abstract file infomation</param>
        public DocAnnotsRequest(BaseDocument baseDoc, string pdfPassword, bool addToCache)
        {
            
            Type = ConversionType.GetAnnots;
            BaseDoc = baseDoc;
            QueryString = "annots";
            PDFPassword = pdfPassword;
            AddToCache = addToCache;
            // A request with a PDF password is never cached, whatever addToCache says; a null or
            // empty password keeps the caller's choice.
            if (!string.IsNullOrEmpty(PDFPassword))
            {
                AddToCache = false;
            }
        }

        /// <summary>
        /// Return the local file name.
        /// <seealso cref="AbstractConversionRequest.GetLocalFileName"/>
        /// </summary>
        /// <returns>File name.</returns>
        public override string GetLocalFileName()
        {
            // Constant name, so every annotation request maps to the same local file name.
            return "annots";
        }
    }
}
