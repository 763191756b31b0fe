using System;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Web.ConversionClient
{
    public class DataRetrievalResult
    {
        /// <summary>
        /// Starts in the Initialize status with no response, document or cached data.
        /// </summary>
        public DataRetrievalResult()
        {
            this.ConversionResponse = null;
            this.SourceDoc = null;
            this.Status = DataRetrievalStatus.Initialize;
            this.DataFromCache = null;
        }

        //Get ConversionResult by Serivce
        public ConversionResponse ConversionResponse;

        //Base Doc of the parameter Doc
        public BaseDocument SourceDoc;

        //CacheHit or Miss
        public DataRetrievalStatus Status;

        public byte[] DataFromCache;

        /// <summary>
        /// Stays at DateTime.MinValue until a cache read sets it.
        /// </summary>
        public DateTime CacheCreatedUtcTime;

        //is GetResult retrieved from cache
        public bool IsRetrievedFromCache()
        {
            //if conversionResponse contained Data, it's retrieved from cache 
            //and its value is the same the property DataFormCache ,so no need to return DataFromCache
            return ConversionResponse == null;
        }
    }
}
