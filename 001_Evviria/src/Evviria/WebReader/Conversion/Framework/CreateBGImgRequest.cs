using System;
using System.Globalization;
using System.Runtime.Serialization;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// Class that defines a request for the background image of a page.
    /// </summary>
    [DataContract]
    public class CreateBGImgRequest : AbstractConversionRequest
    {
        [DataMember]
        private int _pageIndex;

        [DataMember]
        private float _zoom;

        [DataMember]
        private bool _isDrawWidget;

        [DataMember]
        public string PDFPassword;

        public CreateBGImgRequest(BaseDocument baseDoc, int pageIndex, float zoom, bool isDrawWidget, string pdfPassword, bool addToCache)
        {
            Type = ConversionType.GetBackgroundImg;
            BaseDoc = baseDoc;
            _pageIndex = pageIndex;
            _zoom = zoom;
            _isDrawWidget = isDrawWidget;
            QueryString = GetLocalFileName();
            PDFPassword = pdfPassword;
            AddToCache = addToCache;
            if (!string.IsNullOrEmpty(PDFPassword))
            {
                AddToCache = false;
            }
        }

        /// <summary>
        /// The name the batch job gives the page image, e.g. "bgimg_3_1.5_1" for page 3 at zoom 1.5
        /// with widgets; the query string is the same, so a synchronized page image is the cache
        /// item of this request.
        /// </summary>
        public override string GetLocalFileName()
        {
            return "bgimg_" + _pageIndex.ToString() + "_" + _zoom.ToString(CultureInfo.InvariantCulture) + "_" + DataTypeUtils.BoolToInt(_isDrawWidget).ToString();
        }

        public int PageIndex
        {
            get { return _pageIndex; }
        }

        public float Zoom
        {
            get { return _zoom; }
        }

        public bool IsDrawWidget
        {
            get { return _isDrawWidget; }
        }
    }
}
