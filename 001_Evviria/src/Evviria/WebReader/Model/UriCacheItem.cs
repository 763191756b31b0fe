/*
 * Serializable cache entry holding a cache ID, document ID, query string, cache URI, and creation
 * and last-access times, with its ID taken from the cache ID. Each string setter rejects values
 * longer than a fixed limit. Every setter raises a sticky change flag only when the new value
 * differs from the old one, and MarkAsDeleted raises both the deleted and changed flags. Nothing
 * shown ever clears these flags, and because they are plain fields they are serialized with the
 * entry.
 */
using System;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Model
{
    [Serializable]
    public sealed class UriCacheItem : BaseCacheItem
    {
        /// <summary>
        /// Set by any setter that changes a value and by MarkAsDeleted. It is ORed in, so setting a
        /// value back to its old contents does not clear it.
        /// </summary>
        private bool _isChanged;
        private bool _isDeleted;
        private System.String _cacheid;
        private System.DateTime _creationdate;
        private System.DateTime _lastaccesseddate;
        private System.String _documentid;
        private System.String _querystring;
        private System.String _cacheuri;
        
        /// <summary>
        /// Assigns the defaults the fields already have: null strings and DateTime.MinValue dates,
        /// with both flags false.
        /// </summary>
        public UriCacheItem()
        {
            _cacheid = default(System.String);
            _creationdate = default(System.DateTime);
            _lastaccesseddate = default(System.DateTime);
            _documentid = default(System.String);
            _querystring = default(System.String);
            _cacheuri = default(System.String);
        }
        
        public System.String Cacheid
        {
            get
            {
                return _cacheid;
            }
            set
            {
                // Null is accepted. A value of 51 or more characters throws
                // ArgumentOutOfRangeException before anything is stored, leaving both the field
                // and the change flag as they were.
                if (value != null && value.Length > 50)
                {  
                    // Verify the length does not exceed the maximum
                    throw new ArgumentOutOfRangeException("Invalid value for Cacheid", value, value.ToString());
                }
                // Strings compare by value, so assigning an equal string, or null over null,
                // leaves IsChanged as it was.
                _isChanged |= (_cacheid != value); _cacheid = value;
            }
        }
        
        public System.DateTime CreationDate
        {
            get
            {
                return _creationdate;
            }
            set
            {
                _isChanged |= (_creationdate != value); _creationdate = value;
            }
        }
        
        public System.DateTime LastAccessedDate
        {
            get
            {
                return _lastaccesseddate;
            }
            set
            {
                _isChanged |= (_lastaccesseddate != value); _lastaccesseddate = value;
            }
        }
        
        public System.String Documentid
        {
            get
            {
                return _documentid;
            }
            set
            {
                // The limit here is 100 characters; QueryString and CacheUri allow 256.
                if (value != null && value.Length > 100)
                {  
                    // Verify the length does not exceed the maximum
                    throw new ArgumentOutOfRangeException("Invalid value for Documentid", value, value.ToString());
                }
                _isChanged |= (_documentid != value); _documentid = value;
            }
        }
        
        public System.String QueryString
        {
            get
            {
                return _querystring;
            }
            set
            {
                if (value != null && value.Length > 256)
                {  
                    // Verify the length does not exceed the maximum
                    throw new ArgumentOutOfRangeException("Invalid value for QueryString", value, value.ToString());
                }
                _isChanged |= (_querystring != value); _querystring = value;
            }
        }
        
        public System.String CacheUri
        {
            get
            {
                return _cacheuri;
            }
            set
            {
                if (value != null && value.Length > 256)
                {  
                    // Verify the length does not exceed the maximum
                    throw new ArgumentOutOfRangeException("Invalid value for CacheUri", value, value.ToString());
                }
                _isChanged |= (_cacheuri != value); _cacheuri = value;
            }
        }

        public bool IsChanged
        {
            get { return _isChanged; }
        }

        public bool IsDeleted
        {
            get { return _isDeleted; }
        }

        /// <summary>
        /// Returns Cacheid, so the entry's ID is null until Cacheid is set.
        /// </summary>
        public override string ID
        {
            get { return Cacheid; }
        }

        /// <summary>
        /// Only flags the entry: no data is cleared, and nothing shown can undo it.
        /// </summary>
        public void MarkAsDeleted()
        {
            _isDeleted = true;
            _isChanged = true;
        }
    }
}
