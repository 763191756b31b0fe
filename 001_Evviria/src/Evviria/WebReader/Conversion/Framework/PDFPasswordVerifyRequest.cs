#region using
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;

using Evviria.WebReader.Common.Intergration;
#endregion

namespace Evviria.WebReader.Conversion.Framework
{   
    /// <summary>
    /// Only fields marked [DataMember] are serialised by WCF, so PDFPassword is sent to the
    /// conversion service as part of the request.
    /// </summary>
    [DataContract]
    public class PDFPasswordVerifyRequest : AbstractConversionRequest
    {
        [DataMember]
        public string PDFPassword;
 
        #region construct method
        /// <summary>
        /// Construct method
        /// </summary>
        /// <param name="baseDoc"> base document of request file source name.</param> 
        /// <param name="pdfPassword"> password of the requested PDF file to verify.</param> 
        public PDFPasswordVerifyRequest(BaseDocument baseDoc, string pdfPassword)
        {           
            this.Type = ConversionType.PDFPasswordVeriry;
            this.BaseDoc = baseDoc;
            this.QueryString = "pdfpasswordverify";
            this.PDFPassword = pdfPassword;
            this.AddToCache = false;
        }
        #endregion 
    }
}
