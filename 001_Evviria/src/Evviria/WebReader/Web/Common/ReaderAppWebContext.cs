using Evviria.WebReader.Web.Handler;
using Evviria.WebReader.Web.Handler.Impl;
using Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint.ConversionClient;

namespace Evviria.WebReader.Web.Common
{
    /// <summary>
    /// Web side of the reader context: the per-request store provider and the document state
    /// cache shared by every request, set up once by ReaderApp.
    /// </summary>
    public static class ReaderAppWebContext
    {
        /// <summary>
        /// At most this many task states are kept, each for this many seconds, so a task that moves
        /// on is read again from the task store soon after.
        /// </summary>
        private const uint MaxCachedDocumentStates = 1000;
        private const int DocumentStateExpirationInSecond = 60;

        private static DocumentStateCacheStore _documentStateCacheStore;

        public static void InitContext()
        {
            _documentStateCacheStore = new DocumentStateCacheStore(MaxCachedDocumentStates, DocumentStateExpirationInSecond);
        }

        /// <summary>
        /// The provider keeps the current request's context, so every call gets a new one.
        /// </summary>
        public static IWebReaderStoreProvider GetWebReaderStoreProvider()
        {
            return new DefaultWebReaderStoreProvider();
        }

        public static DocumentStateCacheStore GetDocumentCacheStateCacheStore()
        {
            return _documentStateCacheStore;
        }

        /// <summary>
        /// Format of the document open date shown by the date watermark.
        /// </summary>
        public static string GetWatermarkDateFormat()
        {
            return "yyyy-MM-dd HH:mm:ss";
        }
    }
}
