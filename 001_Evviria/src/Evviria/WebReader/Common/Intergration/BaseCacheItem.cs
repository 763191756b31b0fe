/*
 * Abstract base that requires every cache entry to expose a string ID.
 */
namespace Evviria.WebReader.Common.Intergration
{
    public abstract class BaseCacheItem
    {
        public abstract string ID { get; }        
    }
}
