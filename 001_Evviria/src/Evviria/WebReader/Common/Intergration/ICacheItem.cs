using System;
using System.IO;

namespace Evviria.WebReader.Common.Intergration
{
    /// <summary>
    /// for batch insert item
    /// </summary>
    public delegate AddCacheItemResult AddCacheItemDelegate(BaseDocument baseDoc, string description, byte[] inputData);

    /// <summary>
    /// 文档权限
    /// </summary>
    [Flags]
    public enum DocumentRights
    {
        /// <summary>
        /// These are bit flags combined with |. For example, Read | Print is 9. None is 0, meaning
        /// no bit is set.
        /// </summary>
        None = 0,
        Read = 1,
        Write = 2,
        Download = 4,
        Print = 8
    }

    /// <summary>
    /// 缓存存取接口
    /// from type < Evviria.Directory.Common.Intergration.CacheStore>
    /// </summary>
    public interface ICacheStoreProvider
    {
        /// <summary>
        /// Adds a cache item. Can be overwritten if needed. The cache uri provides a hint about the cache item. The vDir provides a hint about cache item's association with a document.
        /// </summary>
        AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, Stream inputStream);

        /// <summary>
        /// Adds a cache item in byte array format.
        /// </summary>
        AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, byte[] inputData);

        /// <summary>
        /// Adds a cache item in string format.
        /// </summary>
        AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, string inputString);

        /// <summary>
        /// 批量插入时打开流
        /// </summary>
        /// <returns>流对象</returns>
        object BeginBatchInsert(BaseDocument baseDoc, bool bNewCacheFloder,ref bool bCacheFolderExsit);

        /// <summary>
        /// batchContext is the object returned by BeginBatchInsert. Pass the same object to
        /// EndBatchInsert afterwards.
        /// </summary>
        AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, object batchContext);

        /// <summary>
        /// 批量插入时结束流
        /// </summary>
        void EndBatchInsert(object batchContext);

        /// <summary>
        /// Adds a cache item asynchronously given a name, array of bytes to be cached, callback method and state data.
        /// </summary>
        IAsyncResult BeginAddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, AsyncCallback callback, object state);

        /// <summary>
        /// Adds a cache item asynchronously given a name, array of bytes to be cached, callback method and state data.
        /// </summary>
        IAsyncResult BeginAddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, object batchContext, AsyncCallback callback, object state);

        /// <summary>
        /// Used to end an asynchronous adding item. This is a blocking call until the current async add item completes.
        /// </summary>
        AddCacheItemResult EndAddItemToCache(IAsyncResult asyncResult);

        /// <summary>
        /// Gets a cached item. Returns null if the item is not found in cache.
        /// </summary>
        BaseCacheItem GetCachedItem(BaseDocument baseDoc, string description);

        /// <summary>
        /// Reads the cached data into an outputStream.
        /// </summary>
        bool ReadCachedData(BaseCacheItem cacheItem, Stream outputStream, ref bool bCacheExist, ref DateTime createdUtcTime);

        /// <summary>
        /// Gets the cached data. Caller should close the stream.
        /// </summary>
        bool GetCachedStream(BaseCacheItem cacheItem, out Stream outputStream, ref bool bCacheExist, ref DateTime createdUtcTime);

        /// <summary>
        /// Reads a range of bytes from the cached resource, from position 'startOfRange' to position 'endOfRange'
        /// NOTE: STREAM IS BLOCKING
        /// </summary>
        AsyncReadResult ReadRange(BaseCacheItem cacheItem, Stream outputStream, long startOfRange, int bytesToRead);

        /// <summary>
        /// Starts reading data from the cached source to the output stream asynchronously.
        /// </summary>
        /// <returns>An IAsyncResult object to be read from, used to check if an operation is complete when calling outputStream.EndRead().</returns>
        /// <param name="outputStream">The output stream.</param>
        /// <param name="offset">The position in the output stream to start the write.</param>
        /// <param name="numBytes">The number of bytes to write.</param>
        /// <param name="callback">The callback delegate.</param>
        /// <param name="state">A state object to pass to the async operation.</param>
        IAsyncResult BeginReadCachedData(BaseCacheItem cacheItem, Stream outputStream, long offset, long numBytes, AsyncCallback callback, object state);

        /// <summary>
        /// Ends an asynchronous cache read operation.
        /// </summary>
        AsyncReadResult EndReadCachedData(IAsyncResult asyncResult);



    }

    public interface IConfig
    {
        /// <summary>
        /// The bool tells whether a value for settingKey came back in value.
        /// </summary>
        bool TryGetValue<T>(string settingKey, out T value);

        /// <summary>
        /// Takes any object. TryGetValue reads it back as T.
        /// </summary>
        void SetValue(string settingKey, object value);
    }

    /// <summary>
    /// Document Store provider for accessing document from a particular type of document store.
    /// </summary>
    public interface IDocStore
    {
        /// <summary>
        /// Resolves the document from an ID. The other overload resolves it from the request
        /// context.
        /// </summary>
        BaseDocument GetDocument(string docID);

        /// <summary>
        /// get the doc info from the current HTTP context 
        /// and resolve the target document.
        /// The context should contain the document related items, such as request URI, etc.
        /// </summary>
        BaseDocument GetDocument(System.Web.HttpContext context);

        /// <summary>
        /// Returns the whole document as one array. GetDocStream returns it as a stream.
        /// </summary>
        byte[] ReadAllBytes(BaseDocument baseDoc);

        System.IO.Stream GetDocStream(BaseDocument baseDoc);

        /// <summary>
        /// Reads a range of bytes from the underlying storage.
        /// </summary>        
        IAsyncResult BeginRead(BaseDocument baseDoc, System.IO.Stream outputStream, long offset, long numBytes, AsyncCallback userCallback, object stateObject);


        /// <summary>
        /// Same with the semantics of EndRead defined in the Stream class.
        /// </summary>
        int EndRead(System.IAsyncResult asyncResult);

        /// <summary>
        /// The bool reports whether the write of inputStream succeeded.
        /// </summary>
        bool DocumentWrite(BaseDocument baseDoc, Stream inputStream);

        /// <summary>
        /// Lock the document to prevent modifications somewhere.
        /// </summary>
        /// <returns>The result type of this operation.</returns>
        LockResultType LockDocument(BaseDocument baseDoc,string lockID, long timeoutSeconds);

        /// <summary>
        /// Takes the lockID that was passed to LockDocument, as RefreshLock does.
        /// </summary>
        void UnlockDocument(BaseDocument baseDoc,string lockID);

        /// <summary>
        /// timeoutSeconds is in seconds, the same unit LockDocument uses.
        /// </summary>
        void RefreshLock(BaseDocument baseDoc, string lockID, long timeoutSeconds);
    }

    /// <summary>
    /// IUserStore
    /// </summary>
    public interface IUserStore
    {
        BaseUser GetUser();

        /// <summary>
        /// Same as GetUser(), but takes the HttpContext explicitly.
        /// </summary>
        BaseUser GetUser(System.Web.HttpContext context);
    }

    /// <summary>
    /// WCF 类型支持， 通过ConversionEnv 配置
    /// </summary>
    public interface IWCFKnownTypesHandler
    {
        /// <summary>
        /// Types returned here are registered as extra types WCF may send and receive.
        /// </summary>
        System.Collections.Generic.List<Type> GetWCFKnownTypes();
    }

    /// <summary>
    /// Each member has an explicit number, so reordering members does not change any value. UnKnown
    /// is -1 so that Success keeps 0.
    /// </summary>
    public enum LockResultType
    {
        UnKnown = -1,
        Success = 0,
        ExclusiveExisting = 1,
        OfflineCheckout = 2,
        RequiresCheckout = 3,
        ExistingCheckout = 4,
    }
}
