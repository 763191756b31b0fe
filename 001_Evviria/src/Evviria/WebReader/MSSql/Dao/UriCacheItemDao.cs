/*
 * Data access for URI cache items on top of the generic iBatis DAO, so its statements live under
 * the namespace derived from UriCacheItem. GetCacheItem runs findByParam with DocumentID and
 * QueryString; AddNewCacheItem inserts an item and reports the outcome as a bool.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Evviria.WebReader.Common.Dao.IBatis.Mssql;
using Evviria.WebReader.Model;
using Evviria.WebReader.Dao;
using IBatisNet.Common.Exceptions;

namespace Evviria.WebReader.MSSql.Dao
{
    public class UriCacheItemDao : GenericDaoiBatis<UriCacheItem, string>, IUriCacheItemDao
    {
        #region IUriCacheItemDao 成员

        public IList<UriCacheItem> GetCacheItem(string documentID, string queryString)
        {
            Hashtable pars = new Hashtable();
            pars.Add("DocumentID", documentID);
            pars.Add("QueryString", queryString);
            return this.Select(pars);
        }

        /// <summary>
        /// A null item throws ArgumentNullException; any insert failure, which Insert wraps as
        /// IBatisNetException, is caught and returned as false.
        /// </summary>
        public bool AddNewCacheItem(UriCacheItem cacheItem)
        {
            if (cacheItem == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                this.Insert(cacheItem);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
