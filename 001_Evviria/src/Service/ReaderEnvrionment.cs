using System;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Envrionment;

namespace Service
{
    /// <summary>
    /// currenlt reader service enviroment
    /// </summary>
    public class ReaderEnvrionment : IConversionServiceEnvrionment
    {
        private int _maxQueuedConversions;
        private String _localCacheStoreDirectory;
        private Int32 _conversionTaskTimeout;
        private Int32 _conversionRequestTimeout;

        // thread pool configration
        private Int32 _threaPoolIdleTimeout;
        private Int32 _threaPoolMaxWorkerThreads;
        private Int32 _threaPoolMinWorkerThreads;
        private Int32 _slowThreaPoolMaxWorkerThreads;
        private Int32 _slowThreaPoolMinWorkerThreads;

        /// <summary>
        /// default ctor
        /// load config
        /// </summary>
        public ReaderEnvrionment()
        {
            // No TryGetValue result is checked, so a missing or unparsable setting leaves its
            // field at the default: 0, or null for the directory.
            Config.TryGetValue<Int32>("Evviria_MaxQueuedConversions", out _maxQueuedConversions);
            Config.TryGetValue<String>("Evviria_LocalCacheStoreDirectory", out _localCacheStoreDirectory);
            Config.TryGetValue<Int32>("Evviria_ConversionTaskTimeout", out _conversionTaskTimeout);
            Config.TryGetValue<Int32>("Evviria_ConversionRequestTimeout", out _conversionRequestTimeout);

            // These values are used as they are read; nothing checks that a minimum is no larger
            // than its maximum.
            Config.TryGetValue<Int32>("Evviria_ThreaPoolIdleTimeout", out _threaPoolIdleTimeout);
            Config.TryGetValue<Int32>("Evviria_ThreaPoolMaxWorkerThreads", out _threaPoolMaxWorkerThreads);
            Config.TryGetValue<Int32>("Evviria_ThreaPoolMinWorkerThreads", out _threaPoolMinWorkerThreads);
            Config.TryGetValue<Int32>("Evviria_SlowThreaPoolMaxWorkerThreads", out _slowThreaPoolMaxWorkerThreads);
            Config.TryGetValue<Int32>("Evviria_SlowThreaPoolMinWorkerThreads", out _slowThreaPoolMinWorkerThreads);
        }
                
        /// <summary>
        /// maximum number of queued conversions
        /// </summary>
        public Int32 MaxQueuedConversions
        {
            get { return _maxQueuedConversions; }
        }

        /// <summary>
        /// the local cache stored directory from app setting
        /// </summary>
        public String LocalCacheStoreDirectory
        {
            get { return _localCacheStoreDirectory; }
        }

        /// <summary>
        /// time out in second
        /// </summary>
        public Int32 ConversionTaskTimeout
        {
            get { return _conversionTaskTimeout; }
        }

        /// <summary>
        /// Transfer time expire time(s).
        /// </summary>
        public Int32 ConversionRequestTimeout
        {
            get { return _conversionRequestTimeout; }
        }

        #region implement IThreadPoolEnviroment

        public Int32 ThreaPoolIdleTimeout
        {
            get { return _threaPoolIdleTimeout; }
        }

        public Int32 ThreaPoolMaxWorkerThreads
        {
            get { return _threaPoolMaxWorkerThreads; }
        }

        public Int32 ThreaPoolMinWorkerThreads
        {
            get { return _threaPoolMinWorkerThreads; }
        }

        /// <summary>
        /// These limits are for a second, separate pool, configured apart from the main one.
        /// </summary>
        public Int32 SlowThreaPoolMaxWorkerThreads
        {
            get { return _slowThreaPoolMaxWorkerThreads; }
        }

        public Int32 SlowThreaPoolMinWorkerThreads
        {
            get { return _slowThreaPoolMinWorkerThreads; }
        }
        #endregion
    }
}
