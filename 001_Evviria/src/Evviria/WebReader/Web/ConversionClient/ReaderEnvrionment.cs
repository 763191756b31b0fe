/*
 * Loads conversion service settings from configuration keys prefixed with Evviria_, once at
 * construction, and exposes them as read-only properties through IConversionServiceEnvrionment.
 * The settings cover the queue length, the local cache directory, task and request timeouts, and
 * minimum and maximum worker counts for a regular and a slow thread pool. The properties only
 * return the stored fields, so configuration changes made after construction are not seen.
 */
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Envrionment;

namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// This class provides read-only access to the conversion service settings taken from the configuration.
    /// </summary>
    public class ReaderEnvrionment : IConversionServiceEnvrionment
    {
        #region private fields

        private int _maxQueuedConversions;
        private string _localCacheStoreDirectory;
        private int _conversionTaskTimeout;
        private int _conversionRequestTimeout;

        /// <summary>
        /// Thread pool settings come in two sets, the plain ones for the regular pool and the Slow
        /// ones for the slow pool.
        /// </summary>
        private int _threaPoolIdleTimeout;

        private int _threaPoolMaxWorkerThreads;

        private int _threaPoolMinWorkerThreads;

        private int _slowThreaPoolMaxWorkerThreads;
        private int _slowThreaPoolMinWorkerThreads;
      

        #endregion

        #region readonly fields
        /// <summary>
        /// Each property name matches its configuration key without the Evviria_ prefix, and a new
        /// setting needs a field, a read here and a property.
        /// </summary>
        public ReaderEnvrionment()
        {
            // The TryGetValue results are discarded, so a failed read is not reported; the field
            // keeps whatever value Config assigns to the out argument.
            Config.TryGetValue<int>("Evviria_MaxQueuedConversions", out _maxQueuedConversions);
            Config.TryGetValue<string>("Evviria_LocalCacheStoreDirectory", out _localCacheStoreDirectory);
            Config.TryGetValue<int>("Evviria_ConversionTaskTimeout", out _conversionTaskTimeout);
            Config.TryGetValue<int>("Evviria_ConversionRequestTimeout", out _conversionRequestTimeout);

            Config.TryGetValue<int>("Evviria_ThreaPoolIdleTimeout", out _threaPoolIdleTimeout);

            Config.TryGetValue<int>("Evviria_ThreaPoolMaxWorkerThreads", out _threaPoolMaxWorkerThreads);
            Config.TryGetValue<int>("Evviria_ThreaPoolMinWorkerThreads", out _threaPoolMinWorkerThreads);
            Config.TryGetValue<int>("Evviria_SlowThreaPoolMaxWorkerThreads", out _slowThreaPoolMaxWorkerThreads);
            Config.TryGetValue<int>("Evviria_SlowThreaPoolMinWorkerThreads", out _slowThreaPoolMinWorkerThreads);
        }

        public int MaxQueuedConversions
        {
            get { return _maxQueuedConversions; }
        }

        public string LocalCacheStoreDirectory
        {
            get { return _localCacheStoreDirectory; }
        }

        public int ConversionTaskTimeout
        {
            get { return _conversionTaskTimeout; }
        }

        public int ConversionRequestTimeout
        {
            get { return _conversionRequestTimeout; }
        }

        public int ThreaPoolIdleTimeout
        {
            get { return _threaPoolIdleTimeout; }
        }
        public int ThreaPoolMaxWorkerThreads
        {
            get { return _threaPoolMaxWorkerThreads; }
        }
        public int ThreaPoolMinWorkerThreads
        {
            get { return _threaPoolMinWorkerThreads; }
        }

        /// <summary>
        /// Get slow ThreaPool Max Worker Threads
        /// </summary>
        public int SlowThreaPoolMaxWorkerThreads
        {
            get { return _slowThreaPoolMaxWorkerThreads; }
        }

        /// <summary>
        /// Get slow ThreaPool Min Worker Threads
        /// </summary>
        public int SlowThreaPoolMinWorkerThreads
        {
            get { return _slowThreaPoolMinWorkerThreads; }
        }

      
        #endregion
    }
  
}
