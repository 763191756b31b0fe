/*
 * Data access for UriCacheItem entries keyed by string. It has the same shape as the binary cache
 * item DAO.
 */
using System.Collections.Generic;
using Evviria.WebReader.Common.Dao;
using Evviria.WebReader.Model;

namespace Evviria.WebReader.Dao
{
    /// <summary>
    /// IUriCacheItemDao
    /// </summary>
    public interface IUriCacheItemDao : IGenericDao<UriCacheItem, string>
    {
        /// <summary>
        /// Returns a list for a document id and query string, not a single item.
        /// </summary>
        IList<UriCacheItem> GetCacheItem(string documentID, string queryString);

        /// <summary>
        /// 插入数据项（如果不存在）
        /// </summary>
        bool AddNewCacheItem(UriCacheItem cacheItem);

    }

}
