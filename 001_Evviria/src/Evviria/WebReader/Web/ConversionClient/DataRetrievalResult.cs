/*
 * Holds a data fetch's status plus either the conversion response or bytes read from cache.
 */
using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Web.ConversionClient
{
    public partial class DataRetrievalResult
    {
        //CacheHit or Miss
        public DataRetrievalStatus Status;
        public ConversionResponse ConversionResponse;
        // data from cache
        public byte[] DataFromCache;
    }
}
