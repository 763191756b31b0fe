using System;
using System.Runtime.Serialization;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    /// The base abstract class for the conversion request.
    /// </summary>
    [DataContract]
    public abstract class AbstractConversionRequest
    {
        /// <summary>
        /// A delegate related used to do some preprocessing and postprocessing validation.
        /// </summary>
        /// <param name="stateObject">The state object passed as one parameter.</param>
        /// <returns>Indicate whether the pre-processing is successful.</returns>
        public delegate ConversionState PreProcessingDelegate(Object stateObject);

        /// <summary>
        /// A delegate related used to do some preprocessing and postprocessing validation.
        /// </summary>
        /// <param name="conversionState">The conversion state indicate whether the converion is successful.</param>
        /// <param name="stateObject">The state object passed as one parameter.</param>
        public delegate void PostProcessingDelegate(ConversionState conversionState, Object stateObject);

        /// <summary>
        /// The unique Id for each request.
        /// </summary>
        [DataMember]
        protected Guid _requestID;

        /// <summary>
        /// The related BaseDocument object, can't be null.
        /// </summary>
        [DataMember]
        public BaseDocument BaseDoc;

        /// <summary>
        /// The query string passed for the request.
        /// </summary>
        [DataMember]
        public String QueryString;

        /// <summary>
        /// The conversion type.
        /// </summary>
        [DataMember]
        public ConversionType Type;

        /// <summary>
        /// Indicate whether the conversion result should be added to server cache.
        /// </summary>
        [DataMember]
        public bool AddToCache;

        /// <summary>
        /// The request id string.
        /// </summary>
        public Guid RequestID
        {
            // Read-only from outside. The id is fixed when the object is constructed.
            get { return _requestID; }
        }

        /// <summary>
        /// Called when a new instance of AbstractConversionRequest is being initialized.
        /// </summary>
        protected AbstractConversionRequest()
        {
            // A DataContract deserializer does not run this constructor, so a received copy keeps
            // the sender's id through the serialized field.
            _requestID = Guid.NewGuid();
            // These defaults apply to every subclass unless it overwrites them. Caching is on
            // unless a subclass or caller turns it off.
            this.Type = ConversionType.Unknown;
            this.BaseDoc = null;
            this.QueryString = string.Empty;
            this.AddToCache = true;
        }

        /// <summary>
        /// Get the query string which is used for cache searching.
        /// </summary>
        /// <returns>The query string which is used for cache searching.</returns>
        public virtual String GetQueryString()
        {
            // The cache key combines the document version with the request's query string, so a
            // new version never matches results cached for an older one. For example, version 3
            // with "bookmark" gives "3_bookmark". BaseDoc must be set before this is called; a
            // null BaseDoc throws here.
            return this.BaseDoc.Version + "_" + this.QueryString;
        }

        /// <summary>
        /// Set the query string.
        /// </summary>
        /// <param name="queryStr">The query string.</param>
        public virtual void SetQueryString(String queryStr)
        {
            this.QueryString = queryStr;
        }

        /// <summary>
        /// Create the local file name according to the request parameters.
        /// </summary>
        public virtual string GetLocalFileName()
        {
            // The base class has no local file; subclasses return their own name.
            return "";
        }

        /// <summary>
        /// This method can be combined with the constructor method for performance improvement. Call
        /// this method before the conversion request is being inserted into the work queue, some checking
        /// can be done in this method to forbid adding invalid request into the queue.
        /// </summary>
        /// <param name="stateObject"></param>
        /// <returns>ConversionState.Success if the pre-processing is successful;
        /// ConversionState.Error if some error happened and the request will be ignored.</returns>
        public virtual ConversionState DoPreProcessing(Object stateObject)
        {
            // The default accepts every request. An override returning Error keeps the request out
            // of the work queue.
            return ConversionState.Success;
        }

        /// <summary>
        /// This method can be combined with the ProcessRequest() method for performance improvement. Call
        /// this method after the conversion request is being processed.
        /// </summary>
        /// <param name="conversionState">ConversionState.Success if the conversion is successful;
        /// ConversionState.Error if some errors happened when processing this request.</param>
        /// <param name="stateObject"></param>
        public virtual void DoPostProcessing(ConversionState conversionState, Object stateObject)
        {
        }
    }
}
