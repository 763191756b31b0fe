/*
 * Data access for BinaryCacheItem entries keyed by string.
 */
using System.Collections.Generic;
using Evviria.WebReader.Common.Dao;
using Evviria.WebReader.Model;

namespace Evviria.WebReader.Dao
{
    public interface IBinaryCacheItemDao : IGenericDao<BinaryCacheItem, string>
    {
        /// <summary>
        /// Looks up by document id and query string, and returns a list.
        /// </summary>
        IList<BinaryCacheItem> GetCacheItem(string documentID, string queryString);

        /// <summary>
        /// 插入数据项（如果不存在）
        /// </summary>
        bool AddNewCacheItem(BinaryCacheItem cacheItem);

    }

}
