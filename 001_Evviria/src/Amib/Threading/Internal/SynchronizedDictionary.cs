/*
 * Wraps a generic Dictionary so that key checks, reads, writes, removal and clearing each run
 * under one private lock object. The same lock is handed out through SyncRoot, so a caller can
 * hold it across several calls and a Contains followed by the indexer sees no change in between.
 */
using System.Collections.Generic;

namespace Amib.Threading.Internal
{
	/// <summary>
	/// Summary description for SynchronizedDictionary.
	/// </summary>
	internal class SynchronizedDictionary<TKey, TValue>
	{
		private readonly Dictionary<TKey, TValue> _dictionary;
        private readonly object _lock;

		public SynchronizedDictionary()
		{
            _lock = new object();
            _dictionary = new Dictionary<TKey, TValue>();
		}

		public int Count
        {
            get { return _dictionary.Count; }
        }

        public bool Contains(TKey key)
        {
            lock (_lock)
            {
                return _dictionary.ContainsKey(key);
            }
        }

        /// <summary>
        /// Removing a key that is not present leaves the dictionary unchanged and raises no error.
        /// </summary>
        public void Remove(TKey key)
        {
            lock (_lock)
            {
                _dictionary.Remove(key);
            }
        }

		/// <summary>
		/// Returns the lock object itself, so lock(SyncRoot) in a caller blocks every locked member
		/// here until it is released.
		/// </summary>
		public object SyncRoot
		{
            get { return _lock; }
		}

        public TValue this[TKey key]
        {
            // Throws KeyNotFoundException when the key is absent; the setter adds the key or
            // overwrites its existing value.
            get
            {
                lock (_lock)
                {
                    return _dictionary[key];
                }
            }
            set
            {
                lock (_lock)
                {
                    _dictionary[key] = value;
                }
            }
        }

        public Dictionary<TKey, TValue>.KeyCollection Keys
        {
            get
            {
                lock (_lock)
                {
                    return _dictionary.Keys;
                }
            }
        }

        public Dictionary<TKey, TValue>.ValueCollection Values
        {
            get
            {
                lock (_lock)
                {
                    return _dictionary.Values;
                }
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _dictionary.Clear();
            }
        }
	}
}
