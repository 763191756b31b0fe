/*
 * Reads a document's converted output from the cache store, keyed by a base document and a query
 * string. The constructor takes the cache store provider from ReaderAppContext. The first
 * successful lookup in GetDataStream or ReadAllData keeps the cache item, so later calls on the
 * same instance reuse it instead of asking the provider again. GetDataStream returns a stream
 * obtained from the provider. ReadAllData passes the stream given at construction to the
 * provider's ReadCachedData.
 */
using System;
using System.IO;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Conversion.Storage
{
    //A CLass to read cached data from cache store
    //it's usually used by Handlers
	public class UnifiedCacheReader
	{
        
		public UnifiedCacheReader(BaseDocument baseDoc, string queryString, MemoryCache memoryCache, 
            Stream outputStream, AsyncCallback callback, object state)
        {
            this._memCache = memoryCache;
            this._outputStream = outputStream;
            this._baseDoc = baseDoc;
            this._queryString = queryString;
            this._cacheStoreProvider = ReaderAppContext.CacheStoreProvider;
            this._cacheItem = null;
        }


		public bool GetDataStream(out Stream outputStream, ref bool bCacheExsit, ref DateTime createdUtcTime)
		{
			
            // The out stream is null on every path that returns false before the provider is
            // asked, including when no cache item exists.
            outputStream= null;
			if( _cacheItem==null )
			{
                //Get CacheItem By BaseDoc and QueryString
                _cacheItem = _cacheStoreProvider.GetCachedItem(_baseDoc, _queryString);
				// A failed lookup is not stored, so the next call asks the provider again.
				if( _cacheItem==null )
				{
					return false;
				}
			}		
			
			//Read Cached Data from Cached File or from MemoryStore
			return _cacheStoreProvider.GetCachedStream(
				_cacheItem, out outputStream, ref bCacheExsit, ref createdUtcTime); 
		}

		public bool ReadAllData(ref bool bCacheExsit, ref DateTime createdUtcTime)
		{
			// ReadAllData needs the stream passed to the constructor; without one it returns false
			// before any lookup.
			if( _outputStream==null ) return false;
			if( _cacheItem==null )
			{
                _cacheItem = _cacheStoreProvider.GetCachedItem(_baseDoc, _queryString);
				if( _cacheItem==null )
				{
					return false;
				}
			}		

			return _cacheStoreProvider.ReadCachedData(
                _cacheItem, _outputStream, ref bCacheExsit, ref createdUtcTime); 
		}

		public IAsyncResult BeginRead(Stream outputStream, long offset, long numBytes, AsyncCallback callback, object state)
		{
			return null;
		}

		public AsyncReadResult EndRead(IAsyncResult ar)
		{
			return null;
		}

        #region Data Memebers
        private MemoryCache _memCache;
        private Stream _outputStream;
        private BaseCacheItem _cacheItem;

        private BaseDocument _baseDoc;
        private string _queryString;

        ICacheStoreProvider _cacheStoreProvider;
        #endregion

    }
}
