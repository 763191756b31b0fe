using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// A thread-safed version of List type.
    /// </summary>
    public class SynchronizedList<T> : IList<T>
    {
        #region CTOR
        /// <summary>
        /// Initializes a new instance of the SynchronizedList type.
        /// </summary>
        public SynchronizedList()
        {
            // Each instance built this way gets a private lock object from SyncRoot.
            _innerList = new List<T>();
            // SyncRoot returns a new object on every call, so this instance's lock is never shared
            // with any other.
            _syncRoot = SyncRoot; //To assure oretter initializing.
        }

        /// <summary>
        /// Initializes a new instance of the SynchronizedList type and uses the specified list.
        /// </summary>
        /// <param name="list">The reference of the specified list to be used inside.</param>
        public SynchronizedList(IList<T> list)
        {
            // The given list is used as is, not copied. Code that still holds that reference can
            // change it without taking this lock.
            _innerList = list;
            _syncRoot = SyncRoot; //To assure oretter initializing.
        }

        /// <summary>
        /// Initializes a new instance of the SynchronizedList type and uses the specified synchronize root.
        /// </summary>
        /// <param name="syncRoot">The specified synchronize root to be used inside.</param>
        public SynchronizedList(object syncRoot)
        {
            _innerList = new List<T>();
            // Passing one syncRoot to several lists, or to outside code, lets them be locked
            // together. It also lets a caller hold that lock across several calls.
            _syncRoot = syncRoot;
        }

        /// <summary>
        /// Initializes a new instance of the SynchronizedList type and uses the specified list.
        /// </summary>
        /// <param name="list">The reference of the specified list to be used inside.</param>
        /// <param name="syncRoot">The specified synchronize root to be used inside.</param>
        public SynchronizedList(IList<T> list, object syncRoot)
        {
            _innerList = list;
            _syncRoot = syncRoot;
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets a new object that can be used as synchronize root.
        /// </summary>
        protected object SyncRoot
        {
            get
            {
                // This local starts out null on every call, so the compare-exchange always stores
                // a fresh object and the result is never shared.
                object syncRoot = null;
                if (syncRoot == null)
                    Interlocked.CompareExchange(ref syncRoot, new object(), null);
                return syncRoot;
            }
        }
        #endregion

        #region Fiedls
        /// <summary>
        /// Object used for mutually-excluded access to this instance.
        /// </summary>
        private object _syncRoot;

        /// <summary>
        /// Object used for mutually-excluded the access to the inner list to this instance.
        /// </summary>
        private IList<T> _innerList;
        #endregion

        #region Protected properties
        /// <summary>
        /// Gets the innder list object the instance used.
        /// </summary>
        protected IList<T> InnerList
        {
            get { return _innerList; }
            // This setter is not locked, so swapping the inner list does not wait for calls
            // already holding the lock.
            set { _innerList = value; }
        }
        #endregion

        #region IList<T> members
        /// <summary>
        /// Determines the index of a specific item in the IList.
        /// </summary>
        /// <param name="item">The item to locate in the IList.</param>
        /// <returns>The index of item if found in the IList; otherwise, -1.</returns>
        public int IndexOf(T item)
        {
            // Each member holds the lock for one inner call only. A Contains followed by an Add is
            // two separate locks. Callers needing them to be atomic must lock a syncRoot they
            // passed in themselves.
            lock (_syncRoot)
            {
                return InnerList.IndexOf(item);
            }
        }

        /// <summary>
        /// Inserts an item to the IList at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which item should be inserted.</param>
        /// <param name="item">The object to insert into the IList.</param>
        public void Insert(int index, T item)
        {
            lock (_syncRoot)
            {
                InnerList.Insert(index, item);
            }
        }

        /// <summary>
        /// Removes the IList item at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the item to remove.</param>
        public void RemoveAt(int index)
        {
            lock (_syncRoot)
            {
                InnerList.RemoveAt(index);
            }
        }

        /// <summary>
        /// Gets or sets the item at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index of the element to get or set.</param>
        public T this[int index]
        {
            get { lock (_syncRoot) { return InnerList[index]; } }
            set { lock (_syncRoot) { InnerList[index] = value; } }
        }
        #endregion

        #region ICollection<T> members
        /// <summary>
        /// Adds an item to the ICollection.
        /// </summary>
        /// <param name="item">The object to add to the IList.</param>
        public void Add(T item)
        {
            lock (_syncRoot)
            {
                InnerList.Add(item);
            }
        }

        /// <summary>
        /// Removes all items from the ICollection.
        /// </summary>
        public void Clear()
        {
            lock (_syncRoot)
            {
                InnerList.Clear();
            }
        }

        /// <summary>
        /// Determines whether the ICollection contains a specific value.
        /// </summary>
        /// <param name="item">The object to locate in the IList.</param>
        /// <returns>true if the Object is found in the ICollection; otherwise, false.</returns>
        public bool Contains(T item)
        {
            lock (_syncRoot)
            {
                return InnerList.Contains(item);
            }
        }

        /// <summary>
        /// Copies the elements to an System.Array, starting at a specified index.
        /// </summary>
        /// <param name="array">The specified System.Array.</param>
        /// <param name="arrayIndex">The specified zero-based index in the array at wich copying begins.</param>
        public void CopyTo(T[] array, int arrayIndex)
        {
            lock (_syncRoot)
            {
                // The count and the copy are read under one lock, so the list cannot shrink or
                // grow halfway through the copy.
                InnerList.CopyTo(array, arrayIndex);
            }
        }

        /// <summary>
        /// Gets the length of the IList.
        /// </summary>
        public int Count
        {
            get { lock (_syncRoot) { return InnerList.Count; } }
        }

        /// <summary>
        /// Gets a value that indicates whether the IList is read-only.
        /// </summary>
        public bool IsReadOnly
        {
            // The list is always writable. The lock here has no effect on the result.
            get { lock (_syncRoot) { return false; } }
        }

        /// <summary>
        /// Removes the first occurence of a special object from the IList.
        /// </summary>
        /// <param name="item">The object to remove from the IList.</param>
        /// <returns>true if item was successfully remove from the List; otherwise, false. 
        /// This method also returns false if item is not foudn in the original IList.</returns>
        public bool Remove(T item)
        {
            lock (_syncRoot)
            {
                return InnerList.Remove(item);
            }
        }
        #endregion

        #region IEnumerable<T> members
        /// <summary>
        /// Gets an enumerator that iterates through the IList.
        /// </summary>
        /// <returns>A System.Collections.IEnumerator that can be used to iterate through the collection.</returns>
        public IEnumerator<T> GetEnumerator()
        {
            // The lock is held only while the enumerator is created, not while it is walked.
            // Changes made by other threads during a foreach are not excluded.
            lock (_syncRoot) { return InnerList.GetEnumerator(); }
        }
        #endregion

        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            // This delegates to the generic enumerator, so the same scope of locking applies.
            lock (_syncRoot) { return GetEnumerator(); }
        }
        #endregion
    }
}
