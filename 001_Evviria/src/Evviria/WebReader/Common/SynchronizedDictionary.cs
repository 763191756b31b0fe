/*
 * A generic key/value map that guards its inner Dictionary with one private lock object, shared by
 * the members that read or write it. The same object is exposed as SyncRoot so that callers can
 * hold it across several calls. Keys and Values hand back the dictionary's own view collections,
 * not copies.
 */
using System.Collections.Generic;

namespace Evviria.WebReader.Common
{
    public class SynchronizedDictionary<TKey, TValue>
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
            get
            {
                // Reads the count without taking the lock.
                return _dictionary.Count;
            }
        }

        public bool Contains(TKey key)
        {
            lock (_lock)
            {
                return _dictionary.ContainsKey(key);
            }
        }

        public void Remove(TKey key)
        {
            lock (_lock)
            {
                _dictionary.Remove(key);
            }
        }

        /// <summary>
        /// Callers lock this same object to make a sequence of calls, or an enumeration of Keys or
        /// Values, run without other writes in between.
        /// </summary>
        public object SyncRoot
        {
            get { return _lock; }
        }


        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                lock (_lock)
                {
                    // Throws KeyNotFoundException when the key is absent; use Contains first to
                    // avoid it.
                    value = _dictionary[key];
                }
                return value;
            }
            set 
            {
                lock (_lock)
                {
                     // Adds the key if it is new and overwrites the value if it exists, so
                     // duplicate keys never throw here.
                     _dictionary[key] =  value;
                }
            }
        }

        public Dictionary<TKey, TValue>.KeyCollection Keys
        {
            get
            {
                Dictionary<TKey, TValue>.KeyCollection result;
                lock (_lock)
                {
                    // The lock covers only fetching the view, because the view stays tied to the
                    // live dictionary and shows later changes.
                    result = _dictionary.Keys;
                }
                return result;
            }
        }

        public Dictionary<TKey, TValue>.ValueCollection Values
        {
            get
            {
                Dictionary<TKey, TValue>.ValueCollection result;
                lock (_lock)
                {
                    result = _dictionary.Values;
                }
                return result;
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
