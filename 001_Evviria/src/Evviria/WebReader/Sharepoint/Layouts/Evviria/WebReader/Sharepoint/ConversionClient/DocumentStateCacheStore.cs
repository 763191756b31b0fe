/*
 * Keeps a bounded, time-limited cache of conversion tasks keyed by task description. A dictionary
 * gives lookup, and a linked list orders the keys from most to least recently used. Every read or
 * write of the two collections happens under one lock object. Methods that already hold that lock
 * call each other freely, because C# locks are reentrant on the owning thread.
 * RefreshDocumentState is the usual entry point: tasks that are in progress or completed are
 * added, and all others are removed. An entry expires on lookup once its age reaches the
 * configured seconds, and an insert beyond capacity evicts the tail of the list.
 */
using System;
using System.Collections.Generic;
using Evviria.WebReader.Common;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Utils = Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint.ConversionClient
{
    /// <summary>
    /// This store is a Last Recently Used Cache!
    /// </summary>
    public class DocumentStateCacheStore
    {
        public DocumentStateCacheStore(uint maxCachedItems, int cacheExpiretionInSecond)
        {
            // maxCachedItems is unsigned, so this test rejects only zero.
            if (maxCachedItems <= 0)
            {
                throw new ArgumentException("maxCachedItems");
            }
            if (maxCachedItems <= 0)
            {
                throw new ArgumentException("cacheExpiretionInSecond");
            }
            this._maxCachedItems = maxCachedItems;
            this._cachedStateItems = new Dictionary<string, DocumentStateCacheItem>();
            this._lruList = new LinkedList<string>();
            this._innerLock = new object();
            // With an expiry of zero, the age check in GetDocumentStateCacheItem (age >= 0) is met
            // by any entry whose add time is not in the future, so lookups then find nothing.
            this._cacheExpiretionInSecond = cacheExpiretionInSecond;
        }

        ///<summary>
        ///Purges all items from the document state cache
        ///</summary>
        public void Clear()
        {
            lock (this._innerLock)
            {
                // Both collections are replaced together under the lock, so no reader sees a key
                // in one collection and not in the other.
                this._cachedStateItems = new Dictionary<string, DocumentStateCacheItem>();
                this._lruList = new LinkedList<string>();
            }
        }

        public static bool IsTaskInProcess(BaseTask conversionTask)
        {
            if (conversionTask == null)
            {
                throw new ArgumentNullException("conversionTask cannot be null.");
            }
            // Completed counts alongside InProgress, so RefreshDocumentState keeps completed tasks
            // cached and removes tasks in any other state.
            return conversionTask.TaskState == TaskState.InProgress || conversionTask.TaskState == TaskState.Completed;
        }

        ///<summary>
        ///Removes a BaseConversionTask from the document state cache if one is present
        ///</summary>
        ///<param name="conversionTask">BaseConversionTask representing a task to remove from the document state cache if present</param>
        public void RemoveDocumentCacheState(BaseTask conversionTask)
        {
            if (conversionTask == null)
            {
                throw new ArgumentNullException("conversionTask cannot be null");
            }
            DocumentStateCacheItem cacheItem;
            lock (this._innerLock)
            {
                if (this._cachedStateItems.TryGetValue(conversionTask.TaskDescription, out cacheItem))
                {
                    // The list node is stored on the cache item, so it is unlinked directly
                    // without searching the list by key.
                    this._lruList.Remove(cacheItem.LruListNode);
                    this._cachedStateItems.Remove(conversionTask.TaskDescription);
                }
            }
        }

        ///<summary>
        ///Refreshes the cached state of a document. If the conversion task is complete and was completed 
        ///successfully then the CacheItem for this conversionTask is removed. Otherwise, the cached item state is
        ///added/reset with the current timestamps
        ///</summary>
        ///<param name="conversionTask">BaseConversionTask representing a task to remove from the document state cache if present</param>
        public bool RefreshDocumentState(BaseTask conversionTask)
        {
                try
                {
                    // A null task returns false. Otherwise the result is true even when a
                    // non-fatal exception was swallowed, so true does not prove the cache changed.
                    if (conversionTask == null)
                    {
                        return false;
                    }
                    if (!IsTaskInProcess(conversionTask))
                    {
                        RemoveDocumentCacheState(conversionTask);
                    }
                    else
                    {
                        AddDocumentCacheState(conversionTask);
                    }
                }
                catch (Exception ex)
                {
                    // Only exceptions that Utils.ExceptionUtils.IsFatalException reports as fatal
                    // are rethrown; all others are ignored.
                    if (Utils.ExceptionUtils.IsFatalException(ex))
                    {
                        throw ex;
                    }
                }
            return true;
        }

        public DocumentStateCacheItem GetDocumentStateCacheItem(string taskDescription)
        {
            DocumentStateCacheItem cacheItem;
            lock (this._innerLock)
            {
                if (this._cachedStateItems.TryGetValue(taskDescription, out cacheItem))
                {
                    // Age is measured from when the entry was added, not from when it was last
                    // read, so reading moves an entry in LRU order but never extends its life.
                    // Example: with a 60-second expiry, an item added at time t and read at t+59 s
                    // is returned, while a read at t+60 s removes it and returns null.
                    TimeSpan timeSpan = DateTime.Now - cacheItem.AddedTime;
                    if (timeSpan.TotalSeconds >= this._cacheExpiretionInSecond)
                    {
                        // RemoveDocumentCacheState takes the same lock again, which works because
                        // this thread already owns it.
                        RemoveDocumentCacheState(cacheItem.ConversionTask);
                        return null;
                    }
                    // Marks the entry as most recently used, so eviction reaches it last.
                    MoveItemToFront(cacheItem.LruListNode);
                    return cacheItem;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The caller must hold _innerLock. The same node object is re-inserted, so the item's
        /// LruListNode reference stays valid.
        /// </summary>
        private void MoveItemToFront(LinkedListNode<string> node)
        {
            this._lruList.Remove(node);
            this._lruList.AddFirst(node);
        }
        private void TrimCacheItems(int itemCount)
        {
            // Eviction works from the tail, which holds the least recently used key, and removes
            // the dictionary entry before the node. The loop stops early if the list becomes
            // empty.
            for (int i = 0; i < itemCount && this._lruList.Count > 0; i++)
            {
                this._cachedStateItems.Remove(this._lruList.Last.Value);
                this._lruList.RemoveLast();
            }
        }

        public bool AddDocumentCacheState(BaseTask conversionTask)
        {
            if (conversionTask == null)
            {
                throw new ArgumentNullException("conversionTask cannot be null");
            }
            lock (this._innerLock)
            {
                // An existing, unexpired entry is only moved to the front and keeps its original
                // add time. An expired entry is removed by this lookup and then re-added below
                // with a fresh time.
                if (GetDocumentStateCacheItem(conversionTask.TaskDescription) != null)
                {
                    return true;
                }
                LinkedListNode<string> node = new LinkedListNode<string>(conversionTask.TaskDescription);
                DocumentStateCacheItem cacheItem = new DocumentStateCacheItem(DateTime.Now, conversionTask, node);
                this._lruList.AddFirst(node);
                this._cachedStateItems[conversionTask.TaskDescription] = cacheItem;
                // Capacity is checked after insertion, so at most one eviction is ever needed.
                // Example: with capacity 3 and three entries, a fourth insert makes the count 4 >
                // 3, and the tail key, the least recently used, is dropped.
                if (this._cachedStateItems.Count > this._maxCachedItems)
                {
                    TrimCacheItems(1);
                }
            }
            return true;
        }

        #region data memebers
        private LinkedList<string> _lruList;
        private uint _maxCachedItems;
        private Dictionary<string, DocumentStateCacheItem> _cachedStateItems;
        private object _innerLock;
        private int _cacheExpiretionInSecond;
        #endregion
    }
}
