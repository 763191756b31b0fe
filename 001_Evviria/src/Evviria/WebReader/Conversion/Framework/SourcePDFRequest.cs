/*
 * Conversion request for a document's source PDF: it sets the GetSourcePDF type, the base document
 * and the query string "srcpdf", and keeps its result out of the cache.
 */
using System.Runtime.Serialization;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    [DataContract]
    public class SourcePDFRequest : AbstractConversionRequest
    {
        public SourcePDFRequest(BaseDocument baseDoc)
        {
            Type = ConversionType.GetSourcePDF;
            BaseDoc = baseDoc;
            QueryString = "srcpdf";

            AddToCache = false;
        }
    }
}
