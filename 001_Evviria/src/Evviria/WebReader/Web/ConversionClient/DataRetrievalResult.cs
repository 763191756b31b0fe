using Evviria.WebReader.Conversion.Framework;

namespace Evviria.WebReader.Web.ConversionClient
{
    public class DataRetrievalResult
    {
        public ViewHandler.DataState Status;
        public ConversionResponse ConversionResponse;
        // data from cache
        public byte[] DataFromCache;

        public bool IsRetrievedFromCache()
        {
            return DataFromCache != null;
        }
    }
}
