/*
 * Carries a form-data export request over the WCF data contract: the base document, a data type,
 * the fill data and an optional PDF password. The constructor fixes the conversion type, builds
 * the query string key from the data type and the fill data's length, and always sets AddToCache
 * to false.
 */
using System;
using System.Runtime.Serialization;

using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    [DataContract]
    public class FormDataExportRequest : AbstractConversionRequest
    {
        [DataMember]
        private string _dataType;
        [DataMember]
        private string _fillData;
        [DataMember]
        public string PDFPassword;
        // Methods
        public FormDataExportRequest(BaseDocument baseDoc, string dataType, string fillData, string pdfPassword)
        {
            this.Type = ConversionType.FormDataExport;
            this.BaseDoc = baseDoc;
            _dataType = dataType;
            _fillData = fillData;
            // For data type xml and 120 characters of fill data the key is formdataexport_xml_120.
            // fillData must not be null, since its Length is read here.
            QueryString = "formdataexport_" + _dataType + "_" + fillData.Length.ToString();
            PDFPassword = pdfPassword;
            AddToCache = false;
        }
        // Properties
        public string DataType
        {
            get
            {
                return _dataType;
            }
        }

        public string FillData
        {
            get
            {
               return _fillData;
            }
        }
    }
}
