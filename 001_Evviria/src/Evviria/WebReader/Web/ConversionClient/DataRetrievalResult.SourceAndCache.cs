using System;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Web.ConversionClient
{
    public partial class DataRetrievalResult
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

        //Base Doc of the parameter Doc
        public BaseDocument SourceDoc;

        /// <summary>
        /// Stays at DateTime.MinValue until a cache read sets it.
        /// </summary>
        public DateTime CacheCreatedUtcTime;

        //is GetResult retrieved from cache
        public bool IsRetrievedFromCache()
        {
            //only a cache read fills DataFromCache
            return DataFromCache != null;
        }
    }
}
