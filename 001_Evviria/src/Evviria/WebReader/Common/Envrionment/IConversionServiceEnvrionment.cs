/*
 * Read-only settings for the conversion service: a queue limit, a local cache directory, task and
 * request timeouts, and worker-thread bounds for a normal and a slow thread pool.
 */
namespace Evviria.WebReader.Common.Envrionment
{
    /// <summary>
    /// 转换服务运行环境配置
    /// </summary>
    public interface IConversionServiceEnvrionment
    {
        int MaxQueuedConversions { get; }

        string LocalCacheStoreDirectory { get; }

        int ConversionTaskTimeout { get; }

        int ConversionRequestTimeout { get; }

        int ThreaPoolIdleTimeout { get; }

        int ThreaPoolMaxWorkerThreads { get; }

        int ThreaPoolMinWorkerThreads { get; }

        int SlowThreaPoolMaxWorkerThreads { get; }

        int SlowThreaPoolMinWorkerThreads { get; }
    }
}
