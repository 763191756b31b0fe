/*
 * Stores rendered document data as files in a SharePoint document library. The library sits on a
 * cache site collection that WebAppCacheTimerJob.WebAppCacheMangaer finds for the document's web
 * application. Files go under a folder named by the UTC date, then a folder named by the document
 * version, and each file is tagged with DocID, QueryString, LastAccessTime and an IsMainfest flag;
 * the folder holding a DocID's manifest file is reused by later adds for that DocID. Writes run
 * one at a time under a lock, or as a batch: BeginBatchInsert, any number of batch AddItemToCache
 * calls, then EndBatchInsert. Reads find the file by DocID and QueryString, and the Begin/End
 * pairs run the synchronous methods through delegate BeginInvoke.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Evviria.WebReader.Intergration.Sharepoint;
using Evviria.WebReader.Common.Intergration;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Threading;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Intergration.Sharepoint
{
    public class SharepointCacheStoreProvider : ICacheStoreProvider
    {
        /// <summary>
        /// Bound once in the constructor, so each Begin call has a delegate whose BeginInvoke
        /// queues the synchronous method on a thread-pool thread.
        /// </summary>
        private readonly AddCacheItemDelegate _addCacheItemDelegate;
        private readonly BatchAddCacheItemDelegate _batchAddCacheItemDelegate;
        /// <summary>
        /// Lock object for the non-batch add. There is one per provider instance, so separate
        /// instances do not exclude each other.
        /// </summary>
        private object _addToCacheSync;
        private readonly Func<BaseCacheItem, Stream, long, int, AsyncReadResult> _readRangeDelegate;

        /// <summary>
        /// Constructor
        /// </summary>
        public SharepointCacheStoreProvider()
        {
            _addCacheItemDelegate = AddItemToCache;
            _batchAddCacheItemDelegate = AddItemToCache;
            _addToCacheSync = new object();
            _readRangeDelegate = ReadRange;
        }

        protected object AddToCacheSync
        {
            get 
            {
                object addToCacheSync = null;
                if (addToCacheSync == null)
                {
                    object syncObject = new object();
                    Interlocked.CompareExchange(ref addToCacheSync, syncObject, null);
                }
                return addToCacheSync; 
            }
        }

        /// <summary>
        /// Returns null when the document site has no web application. A null from the cache
        /// manager is logged as a warning and passed on. A non-null result is a separate SPSite
        /// that the callers in this class dispose.
        /// </summary>
        public static SPSite GetCacheSite(SPSite documentSite)
        {
            SPWebApplication webApp = documentSite.WebApplication;
            if (webApp == null)
            {
                return null;
            }

                SPSite cacheSite = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheSiteCollection(webApp);
                if (cacheSite == null)
                {
                    string message = string.Format("Cache site collection cannot be found(WebApplication id:{0}).", webApp.Id);
                    Logger.Warn(message);
                }

                return cacheSite;
        }

        /// <summary>
        /// Finds the folder already used for documentID by looking for its manifest file: a
        /// recursive query from the list root for an item with IsMainfest true and a matching
        /// DocID. On success it returns true and sets cacheFolder to that file's parent folder. A
        /// null list, no match, or an item without an existing file returns false and leaves
        /// cacheFolder untouched.
        /// </summary>
        private bool GetCacheFolder(SPList cacheDocList, string documentID, ref SPFolder cacheFolder)
        {
            if (cacheDocList == null)
            {
                return false;
            }

            StringBuilder camlString = new StringBuilder();
            camlString.Append("<Where><And>");
            camlString.Append("<Eq><FieldRef Name='");
            camlString.Append("IsMainfest");
            camlString.Append("'></FieldRef><Value Type='Boolean'>");
            camlString.Append("1");
            camlString.Append("</Value></Eq>");
            camlString.Append("<Eq><FieldRef Name='");
            camlString.Append("DocID");
            camlString.Append("'></FieldRef><Value Type='Text'>");
            // SecurityElement.Escape keeps XML characters in the id from breaking the CAML; for
            // example, a&b becomes a&amp;b.
            camlString.Append(System.Security.SecurityElement.Escape(documentID));
            camlString.Append("</Value></Eq>");
            camlString.Append("</And></Where>");
            SPQuery query = new SPQuery();
            query.Folder = cacheDocList.RootFolder;
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.ViewFields = "";
            query.RowLimit = 1;
            query.Query = camlString.ToString();

            // With RowLimit 1, only the first matching manifest is used when several share the
            // DocID.
            SPListItemCollection items = cacheDocList.GetItems(query);
            if (items.Count <= 0)
            {
                return false;
            }

            SPListItem item = items[0];

            // An item whose file is missing counts as no folder, so callers go on to create new
            // date and version folders.
            SPFile itemFile = item.File;
            if (itemFile != null && itemFile.Exists)
            {
                cacheFolder = item.File.ParentFolder;
                return true;
            }
            return false;            
        }


        /// <summary>
        /// Opens a batch: it resolves the cache site, the library and the target folder once, then
        /// returns a BatchInsertContext that keeps the cache site open. It returns null when the
        /// site, library or folder is unavailable, or when no manifest folder exists and
        /// bNewCacheFloder is false. bCacheFolderExsit is set false when no existing folder was
        /// found, and set true only when a context is returned. A document that is not a
        /// SharepointDocument throws ArgumentException.
        /// </summary>
        public object BeginBatchInsert(BaseDocument baseDoc, bool bNewCacheFloder, ref bool bCacheFolderExsit)
        {
            SharepointDocument spDoc = baseDoc as SharepointDocument;
            if (spDoc == null)
            {
                throw new ArgumentException("BaseDocument is not a type of SharepointDocument");
            }

            // documentSite only leads to the web application and is disposed when this using ends;
            // cacheSite is a separate object that lives on in the context.
            using (SPSite documentSite = new SPSite(spDoc.SiteID))
            {
                // The batch context keeps the cache site open for its adds; EndBatchInsert disposes it.
                SPSite cacheSite = GetCacheSite(documentSite);
                BatchInsertContext btContext = null;
                try
                {  
                    if (cacheSite != null)
                    {
                        cacheSite.AllowUnsafeUpdates = true;

                        // Only the web application's MaximumFileSize, taken as megabytes, ends up
                        // in the context: 50 becomes 50 * 1024 * 1024 = 52428800 bytes.
                        long maxValidSize = 10 * 1024 * 1024;
                        //set max file size(actually the restrict of maximumsize doesn't work,the upload size is restrict by web.config)
                        maxValidSize = cacheSite.WebApplication.MaximumFileSize * 1024 * 1024;

                        // Get & validate cache doc list.
                        SPList cacheDocList = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheDocLibList(cacheSite);
                        if (cacheDocList == null)
                        {
                            string warnMessage = string.Format("Cache document list does not exsits(siteurl:{0}).", cacheSite.Url);
                            Logger.Warn(warnMessage);
                            return null;
                        }

                        //try to get cache folder
                        #region // calculate and create cache folder
                        #region // (calculate folder)
                        SPFolder dateFolder = null;
                        SPFolder docIdFolder = null;
                        // Folders are created only when no manifest file for this DocID exists
                        // yet. Otherwise the existing folder is reused, even if it sits under an
                        // older date or version.
                        if (!GetCacheFolder(cacheDocList, spDoc.DocumentID, ref docIdFolder))
                        {
                            bCacheFolderExsit = false;
                            if (!bNewCacheFloder)
                            {
                                return null;
                            }

                            // save file to folder(name by date or docid root)
                            string cacheDateString = DateTime.UtcNow.ToString("yyyy-MM-dd");
                            // The date folder name is UTC now in yyyy-MM-dd form, so all documents
                            // first cached on the same UTC day share one date folder. A failed
                            // indexer lookup counts as absent, except for exceptions that
                            // IsFatalException reports, which are rethrown.
                            try
                            {
                                dateFolder = cacheDocList.RootFolder.SubFolders[cacheDateString];
                            }
                            catch (Exception exp)
                            {
                                if (ExceptionUtils.IsFatalException(exp))
                                {
                                    throw;
                                }
                                dateFolder = null;
                            }
                            if (dateFolder == null)
                            {
                                try
                                {
                                    // A creation failure is logged and ends the batch with null;
                                    // the finally then disposes the cache site.
                                    dateFolder = cacheDocList.RootFolder.SubFolders.Add(cacheDateString);
                                }
                                catch (Exception exp)
                                {
                                    string warnMessage = string.Format("Create cache folder failed (list url:{0}, folder name:{1}).", cacheDocList.RootFolder.Url, cacheDateString);
                                    Logger.Error(warnMessage, exp);
                                    return null;
                                }
                            }

                            // save file to folder(name by version root)
                            string versionString = spDoc.Version;
                            // The version folder under the date folder is named by spDoc.Version
                            // and is found or created the same way.
                            try
                            {
                                docIdFolder = dateFolder.SubFolders[versionString];
                            }
                            catch (Exception exp)
                            {
                                if (ExceptionUtils.IsFatalException(exp))
                                {
                                    throw;
                                }
                                docIdFolder = null;
                            }
                            if (docIdFolder == null)
                            {
                                try
                                {
                                    docIdFolder = dateFolder.SubFolders.Add(versionString);
                                }
                                catch (Exception exp)
                                {
                                    string warnMessage = string.Format("Create cache folder(date) failed (list url:{0}, folder name:{1}).", dateFolder.Url, versionString);
                                    Logger.Error(warnMessage, exp);
                                    return null;
                                }
                            }
                        }
                        #endregion
                        #endregion

                        // btContext is set before returning so the finally sees it as non-null and
                        // leaves the cache site open for the batch adds.
                        btContext = new BatchInsertContext();
                        btContext.CacheSite = cacheSite;
                        // docIdFolder is either the reused manifest folder or the newly found or
                        // created version folder.
                        btContext.CacheFolder = docIdFolder;
                        btContext.MaxFileSize = maxValidSize;
                        bCacheFolderExsit = true;
                        return btContext;
                    }
                    else
                    {
                        Logger.Warn("Get cache site failed in method 'BeginBatchInsert'.");
                    }
                }
                finally
                {
                    // Disposes the cache site on every exit that produced no context, including
                    // the early null returns above and any exception.
                    if (btContext == null && cacheSite != null)
                    {
                        cacheSite.Dispose();
                    }
                }
            }

            // Reached only when no cache site was found.
            Logger.Warn("Batch context is null in method 'BeginBatchInsert'.");
            return null;
        }

        /// <summary>
        /// Batch add: writes inputData into the context's folder under the name description,
        /// replacing any file of that name, with the same four properties as the single add. It
        /// returns null even after a successful add. A failed add is logged with the folder's
        /// current file count and rethrown to the caller.
        /// </summary>
        public AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, object batchContext)
        {
            BatchInsertContext spContext = batchContext as BatchInsertContext;
            SharepointDocument spDoc = baseDoc as SharepointDocument;
            if (spContext == null)
            {
                Logger.Warn("Batch context is null in method 'AddItemToCache'.");
                return null;
            }
            if (spDoc == null)
            {
                Logger.Warn("Document object is null in method 'AddItemToCache'.");
                return null;
            }
            
            StringBuilder cacheFileBuilder = new StringBuilder();
            cacheFileBuilder.Append(spContext.CacheFolder.Url);
            cacheFileBuilder.Append("/");
            cacheFileBuilder.Append(description);
            Hashtable fileProperties = new Hashtable();
            fileProperties["DocID"] = spDoc.DocumentID;
            fileProperties["QueryString"] = description;
            fileProperties["LastAccessTime"] = DateTime.UtcNow;
            // Any description that contains "mainfest" is flagged as the manifest, the file
            // GetCacheFolder looks for when it reuses this folder.
            if (description.Contains("mainfest"))
            {
                fileProperties["IsMainfest"] = true;
            }
            else
            {
                fileProperties["IsMainfest"] = false;
            }
            
            try
            {
                spContext.CacheFolder.Files.Add(cacheFileBuilder.ToString(), inputData, fileProperties, true);
            }
            catch (Exception)
            {
                Logger.Warn("Unexpected exception while adding cache,current files count in folder:" + spContext.CacheFolder.Files.Count);
                throw;
            }
            return null;
        }

        /// <summary>
        /// A null or foreign context is ignored. Otherwise the cache site opened by
        /// BeginBatchInsert is disposed, and the context's folder must not be used after this.
        /// </summary>
        public void EndBatchInsert(object batchContext)
        {
            BatchInsertContext spContext = batchContext as BatchInsertContext;
            if (spContext != null)
            {
                spContext.Release();
            }
        }

        /// <summary>
        /// Non-batch add: serialized by _addToCacheSync, so concurrent adds in this process cannot
        /// create the same date or version folders twice. Every failure is logged and yields null;
        /// success yields the added cache item.
        /// </summary>
        public AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, byte[] inputData)
        {
            AddCacheItemResult result = null;
            SharepointDocument spDoc = baseDoc as SharepointDocument;
            SPFile cacheFile = null;
            if (spDoc == null)
            {
                throw new ArgumentException("BaseDocument is not a type of SharepointDocument");
            }
            // Make add cache operation be thread safe.
            string oversizeMessage;
            try
            {
            // Opening both sites, the size check, the folder lookup and creation, and the upload
            // all run while holding the lock, so adds on one provider run one at a time.
            lock (_addToCacheSync)
            {
                using (SPSite documentSite = new SPSite(spDoc.SiteID))
                {
                    // The using statement allows a null cache site; in that case cacheFile and
                    // result both stay null.
                    using (SPSite cacheSite = GetCacheSite(documentSite))
                    {
                        if (cacheSite != null)
                        {
                            cacheSite.AllowUnsafeUpdates = true;

                            long maxValidSize = 10 * 1024 * 1024;
                            //set max file size(actually the restrict of maximumsize doesn't work,the upload size is restrict by web.config)
                            maxValidSize = cacheSite.WebApplication.MaximumFileSize * 1024 * 1024;

                            long cachedItemSize = inputData.LongLength;
                            // Example: with MaximumFileSize 50, a 60000000-byte input exceeds
                            // 52428800, so it is logged and dropped with null before any folder
                            // work.
                            if (cachedItemSize > maxValidSize)
                            {
                                oversizeMessage = string.Format("Add cache failed becanse the size of the cache exceed(max valid size:{0},cache size:{1},docId:{2},query string:{3}).", maxValidSize, cachedItemSize, spDoc.DocumentID, description);                                
                                Logger.Warn(oversizeMessage);
                                return null;
                            }
                            // Get & validate cache doc list.
                            SPList cacheDocList = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheDocLibList(cacheSite);
                            if (cacheDocList == null)
                            {
                                string warnMessage = string.Format("Cache document list does not exsits (siteurl:{0}).", cacheSite.Url);
                                Logger.Warn(warnMessage);
                            }
                            SPFolder dateFolder = null;
                            SPFolder docIdFolder = null;
                            // Same folder choice as BeginBatchInsert, except a new folder is
                            // always allowed: reuse the manifest's folder, otherwise find or
                            // create the date folder and then the version folder.
                            if (!GetCacheFolder(cacheDocList, spDoc.DocumentID, ref docIdFolder))
                            {
                                // save file to folder(name by date)
                                string cacheDateString = DateTime.UtcNow.ToString("yyyy-MM-dd");
                                try
                                {
                                    dateFolder = cacheDocList.RootFolder.SubFolders[cacheDateString];
                                }
                                catch (Exception exp)
                                {
                                    if (ExceptionUtils.IsFatalException(exp))
                                    {
                                        throw;
                                    }
                                    dateFolder = null;
                                }
                                if (dateFolder == null)
                                {
                                    try
                                    {
                                        dateFolder = cacheDocList.RootFolder.SubFolders.Add(cacheDateString);
                                    }
                                    catch (Exception exp)
                                    {
                                        string warnMessage = string.Format("Create cache folder(date) failed (list url:{0}, folder name:{1}).", cacheDocList.RootFolder.Url, cacheDateString);
                                        Logger.Error(warnMessage, exp);
                                        return null;
                                    }
                                }

                                // save file to folder(name by version)
                                string versionString = spDoc.Version;
                                try
                                {
                                    docIdFolder = dateFolder.SubFolders[versionString];
                                }
                                catch (Exception exp)
                                {
                                    if (ExceptionUtils.IsFatalException(exp))
                                    {
                                        throw;
                                    }
                                    docIdFolder = null;
                                }
                                if (docIdFolder == null)
                                {
                                    try
                                    {
                                        docIdFolder = dateFolder.SubFolders.Add(versionString);
                                    }
                                    catch (Exception exp)
                                    {
                                        string warnMessage = string.Format("Create cache folder(date) failed (list url:{0}, folder name:{1}).", dateFolder.Url, versionString);
                                        Logger.Error(warnMessage, exp);
                                        return null;
                                    }
                                }
                            }

                            StringBuilder cacheFileBuilder = new StringBuilder();
                            cacheFileBuilder.Append(docIdFolder.Url);
                            cacheFileBuilder.Append("/");
                            cacheFileBuilder.Append(description);
                            Hashtable fileProperties = new Hashtable();
                            fileProperties["DocID"] = spDoc.DocumentID;
                            fileProperties["QueryString"] = description;
                            fileProperties["LastAccessTime"] = DateTime.UtcNow;
                            if (description.Contains("mainfest"))
                            {
                                fileProperties["IsMainfest"] = true;
                            }
                            else
                            {
                                fileProperties["IsMainfest"] = false;
                            }

                            // Overwrite is true, so adding the same description twice replaces the
                            // file instead of failing.
                            cacheFile = docIdFolder.Files.Add(cacheFileBuilder.ToString(), inputData, fileProperties, true);
                        }
                        // result is built only when the upload returned a file. The item records
                        // site, web, DocID and description so that GetCacheFile can find the file
                        // again.
                        if (cacheFile != null)
                        {
                            SharepointCacheItem cacheItem = new SharepointCacheItem(spDoc.SiteID.ToString(), spDoc.WebID.ToString(), spDoc.DocumentID, description);
                            result = new AddCacheItemResult(cacheItem);
                        }
                    }
                }
                }
            }
            catch (Exception exp)
            {
                // Any exception from opening the sites, the folder work or the upload is logged
                // here and turned into a null result.
                Logger.Error("Unexpected exception while adding cache.", exp);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Queues the single add on a thread-pool thread; finish it with EndAddItemToCache.
        /// </summary>
        public IAsyncResult BeginAddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, AsyncCallback callback, object state)
        {
            return _addCacheItemDelegate.BeginInvoke(baseDoc, description, inputData, callback, state);
        }
        /// <summary>
        /// Queues the batch overload on a thread-pool thread through _batchAddCacheItemDelegate.
        /// </summary>
        public IAsyncResult BeginAddItemToCache(BaseDocument baseDoc, string description, byte[] inputData, object batchContext, AsyncCallback callback, object state)
        {
            return _batchAddCacheItemDelegate.BeginInvoke(baseDoc, description, inputData, batchContext, callback, state);
        }

        public AddCacheItemResult EndAddItemToCache(IAsyncResult asyncResult)
        {
            return _addCacheItemDelegate.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Builds only the lookup key and does not touch SharePoint, so the returned item can name
        /// a file that does not exist; a later read then reports a miss.
        /// </summary>
        public BaseCacheItem GetCachedItem(BaseDocument baseDoc, string description)
        {
            SharepointDocument spDoc = baseDoc as SharepointDocument;
            if (spDoc == null)
            {
                throw new ArgumentException("BaseDocument is not a type of SharepointDocument");
            }
            Guid siteID = spDoc.SiteID;
            return new SharepointCacheItem(siteID.ToString(), spDoc.WebID.ToString(), spDoc.DocumentID, description);
        }

        /// <summary>
        /// Finds the cached file by DocID and QueryString across the whole library. On a manifest
        /// hit it refreshes LastAccessTime at most once every 300 seconds to limit list writes.
        /// On a hit cacheSite holds the file's site, which the caller disposes after reading it.
        /// </summary>
        private SPFile GetCacheFile(SharepointCacheItem spCacheItem, out SPSite cacheSite)
        {
            cacheSite = null;
            if (spCacheItem == null)
            {
                return null;
            }

            // The document site is only a route to the web application; the cache site returned
            // through the out parameter is a separate object.
            using (SPSite documentSite = new SPSite(new Guid(spCacheItem.SiteID)))
            {
                cacheSite = GetCacheSite(documentSite);
                SPFile cacheFile = null;
                try
                {
                    if (cacheSite != null)
                    {
                        // Get & validate cache doc list.
                        SPList cacheDocList = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheDocLibList(cacheSite);
                        if (cacheDocList == null)
                        {
                            string warnMessage = string.Format("Cache document list does not exsits (siteurl:{0}).", cacheSite.Url);
                            Logger.Warn(warnMessage);
                            return null;
                        }
                        //Get Spquery.
                        StringBuilder camlString = new StringBuilder();
                        camlString.Append("<Where><And>");
                        camlString.Append("<Eq><FieldRef Name='");
                        camlString.Append("DocID");
                        camlString.Append("'></FieldRef><Value Type='Text'>");
                        camlString.Append(System.Security.SecurityElement.Escape(spCacheItem.DocumentID));
                        camlString.Append("</Value></Eq>");
                        camlString.Append("<Eq><FieldRef Name='");
                        camlString.Append("QueryString");
                        camlString.Append("'></FieldRef><Value Type='Text'>");
                        camlString.Append(System.Security.SecurityElement.Escape(spCacheItem.QueryString));
                        camlString.Append("</Value></Eq>");
                        camlString.Append("</And></Where>");
                        //recursive mode
                        SPQuery query = new SPQuery();
                        // Unlike GetCacheFolder, no Folder is set here, so the recursive query
                        // covers the whole library and returns the first match for DocID and
                        // QueryString.
                        query.ViewAttributes = "Scope=\"Recursive\"";
                        query.ViewFields = "";
                        query.Query = camlString.ToString();
                        query.RowLimit = 1;

                        SPListItem item = null;
                        SPListItemCollection items = cacheDocList.GetItems(query);
                        if (items.Count > 0)
                        {
                            item = items[0];
                        }
                        else
                        {
                            return null;
                        }

                        // AllowUnsafeUpdates is on only around the LastAccessTime write, and the
                        // finally turns it off again, also when the update throws.
                        item.Web.AllowUnsafeUpdates = true;
                        try
                        {
                            if (spCacheItem.QueryString.Contains("mainfest"))
                            {
                                try
                                {
                                    // A missing or non-DateTime LastAccessTime value skips the
                                    // refresh.
                                    object lastAccessTime = item["LastAccessTime"];
                                    if (lastAccessTime != null)
                                    {
                                        if (lastAccessTime is DateTime)
                                        {
                                            DateTime lastAccessDateTime = (DateTime)lastAccessTime;
                                            // UTC, as the value is written on add and read by
                                            // the expiration job.
                                            DateTime now = DateTime.UtcNow;
                                            TimeSpan span = now - lastAccessDateTime;
                                            // Example: a last access 240 seconds ago leaves the
                                            // item untouched; one 300 or more seconds ago writes
                                            // the current time and calls Update.
                                            if (span.TotalSeconds >= 300)
                                            {
                                                item["LastAccessTime"] = now;
                                                item.Update();
                                            }
                                        }
                                    }
                                }
                                catch (SPException exp)
                                {
                                    // Only SPException is absorbed here, so a failed timestamp
                                    // write still returns the file; other exceptions leave the
                                    // method after the finally blocks run.
                                    Logger.Error("Unexpected exception while updating last access time of cache item.", exp);
                                }
                            }
                        }
                        finally
                        {
                            item.Web.AllowUnsafeUpdates = false;
                        }

                        // Assigning cacheFile before returning keeps the finally below from
                        // disposing the site that the file belongs to.
                        return cacheFile = item.File;
                    }
                }
                finally
                {
                    // On every path without a file, including the early null returns and
                    // exceptions, the site is disposed and the out parameter is reset to null.
                    if (cacheFile == null && cacheSite != null)
                    {
                        cacheSite.Dispose();
                        cacheSite = null;
                    }
                }
            }

            // Reached only when no cache site was found.
            return null;
        }


        /// <summary>
        /// Returns true with an open stream on a hit. bCacheExist and createdUtcTime are written
        /// only on a hit, so on a miss they keep the caller's values. A null item, an item that is
        /// not a SharepointCacheItem, or a miss returns false with outputStream null; an exception
        /// is logged and also returns false. The cache site is disposed in the finally, after the
        /// stream has been opened.
        /// </summary>
        public bool GetCachedStream(BaseCacheItem cacheItem, out Stream outputStream, ref bool bCacheExist, ref DateTime createdUtcTime)
        {
            outputStream = null;
            if (cacheItem == null)
            {
                return false;
            }

            SPSite cacheSite = null;
            try
            {                
                SharepointCacheItem spCacheItem = cacheItem as SharepointCacheItem;

                SPFile cacheFile = GetCacheFile(spCacheItem, out cacheSite);
                if (cacheFile == null)
                {
                    return false;
                }
                createdUtcTime = cacheFile.TimeCreated;
                bCacheExist = true;
                outputStream = cacheFile.OpenBinaryStream();
            }
            catch (Exception exp)
            {
                Logger.Error("Unexpected exception while reading cache to stream.", exp);
                return false;
            }
            finally
            {
                if (cacheSite != null)
                {
                    cacheSite.Dispose();
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the whole cached file into outputStream starting at position 0, then rewinds the
        /// stream so the caller reads from the start. The stream must be writable and seekable. Any
        /// failure, including a stream that cannot seek, returns false without logging.
        /// </summary>
        public bool ReadCachedData(BaseCacheItem cacheItem, Stream outputStream, ref bool bCacheExist, ref DateTime createdUtcTime)
        {
            if (cacheItem == null || outputStream == null)
            {
                return false;
            }

            SPSite cacheSite = null;
            try
            {
                SharepointCacheItem spCacheItem = cacheItem as SharepointCacheItem;

                SPFile cacheFile = GetCacheFile(spCacheItem, out cacheSite);
                if (cacheFile == null)
                {
                    return false;
                }
                createdUtcTime = cacheFile.TimeCreated;
                bCacheExist = true;

                outputStream.Seek(0, SeekOrigin.Begin);
                // OpenBinary loads the whole file into memory before it is written.
                byte[] outputDataArray = cacheFile.OpenBinary();
                outputStream.Write(outputDataArray, 0, outputDataArray.Length);
                outputStream.Flush();
                outputStream.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (cacheSite != null)
                {
                    cacheSite.Dispose();
                }
            }
            
            return true;
        }


        /// <summary>
        /// Reads the whole stream into memory with StreamUtils.StreamToBytes, then takes the locked
        /// byte path with its size limit.
        /// </summary>
        public AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, Stream inputStream)
        {
            return AddItemToCache(baseDoc, description, StreamUtils.StreamToBytes(inputStream));
        }

        /// <summary>
        /// Encodes the string as UTF-8 bytes; GetBytes writes no byte-order mark.
        /// </summary>
        public AddCacheItemResult AddItemToCache(BaseDocument baseDoc, string description, string inputString)
        {
            return AddItemToCache(baseDoc, description, Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Writes up to bytesToRead bytes of the cached file, from startOfRange on, to
        /// outputStream. A missing item reads nothing.
        /// </summary>
        public AsyncReadResult ReadRange(BaseCacheItem cacheItem, Stream outputStream, long startOfRange, int bytesToRead)
        {
            // On a miss this result is returned as created, and nothing is written.
            AsyncReadResult readResult = new AsyncReadResult();
            SPSite cacheSite;
            SPFile cacheFile = GetCacheFile(cacheItem as SharepointCacheItem, out cacheSite);
            if (cacheFile != null)
            {
                byte[] data;
                // The site is disposed right after the whole file is loaded into memory; only the
                // requested slice is then written.
                using (cacheSite)
                {
                    data = cacheFile.OpenBinary();
                }
                // Example: a 1000-byte file with startOfRange 900 and bytesToRead 256 gives
                // min(256, 100) = 100. A start of 1200 gives -200, which is clamped to 0, so
                // nothing is written.
                int count = (int)Math.Max(0, Math.Min(bytesToRead, data.LongLength - startOfRange));
                if (count > 0)
                {
                    outputStream.Write(data, (int)startOfRange, count);
                }
                readResult.BytesReaded = count;
            }
            return readResult;
        }

        /// <summary>
        /// Runs ReadRange on a thread-pool thread. Finish it with EndReadCachedData.
        /// </summary>
        public IAsyncResult BeginReadCachedData(BaseCacheItem cacheItem, Stream outputStream, long offset, long numBytes, AsyncCallback callback, object state)
        {
            // numBytes is cast to int to match the bytesToRead parameter of ReadRange.
            return _readRangeDelegate.BeginInvoke(cacheItem, outputStream, offset, (int)numBytes, callback, state);
        }

        public AsyncReadResult EndReadCachedData(IAsyncResult asyncResult)
        {
            return _readRangeDelegate.EndInvoke(asyncResult);
        }

        /// <summary>
        /// Per-batch state. Release, called by EndBatchInsert, disposes the cache site that holds
        /// the folder.
        /// </summary>
        private class BatchInsertContext
        {
            public SPSite CacheSite;
            public SPFolder CacheFolder;
            public long MaxFileSize;

            public void Release()
            {
                CacheSite.Dispose();
            }
        }
    }
}
