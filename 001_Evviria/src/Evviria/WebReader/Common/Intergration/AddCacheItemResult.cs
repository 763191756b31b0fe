/*
 * Wraps the cache item produced by an add-to-cache operation and exposes it read-only; the item is
 * set once in the constructor and never replaced.
 */
#region using


#endregion
namespace Evviria.WebReader.Common.Intergration{
    public class AddCacheItemResult
    {
        #region members
        private BaseCacheItem _cacheItem;
        #endregion      

        #region constructors
        public AddCacheItemResult(BaseCacheItem cacheItem)
        {
            this._cacheItem = cacheItem;
        }
        #endregion  

        public BaseCacheItem CachedItem
        {
            get 
            {
                return this._cacheItem;
            }
        }
    }
}
