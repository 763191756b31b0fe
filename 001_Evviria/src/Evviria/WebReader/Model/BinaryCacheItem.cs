/*
 * Holds one binary cache entry as a serializable row: a key of at most 50 characters, creation and
 * last-access times, a document id, a query string, the cached bytes and their size. Each setter
 * compares the new value with the old one and ORs the result into a changed flag. Once any column
 * is altered, the flag stays true for the life of the instance. MarkAsDeleted sets both the
 * deleted and changed flags, and ID exposes Cacheid to the BaseCacheItem base.
 */
using System;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Model
{
	/// <summary>
	/// BinaryCacheItem was designed to store binary cache data.
	/// </summary>
    [Serializable()]
    public sealed class BinaryCacheItem : BaseCacheItem
	{

		/// <summary>
		/// Sticky dirty flag: any setter that stores a different value sets it, and this class
		/// never clears it.
		/// </summary>
		private bool _isChanged = false;
        private bool _isDeleted = false;
        
        private string _cacheid = null;
        private DateTime _creationdate = new DateTime();
        private DateTime _lastaccesseddate = new DateTime();
        private string _documentid = null;
        private string _querystring = null;
        /// <summary>
        /// Starts as an empty array rather than null, so CacheData can be read before any data is
        /// stored.
        /// </summary>
        private byte [] _cachedata = new byte[0];
        private long _cachedatasize = 0;

		#region Constructors, Properties, Indexers
		
        /// <summary>
        /// Repeats the field defaults: null strings, DateTime.MinValue dates, an empty array and a
        /// size of 0. These are assigned directly and not through the setters, so a new item starts
        /// unchanged.
        /// </summary>
        public BinaryCacheItem()
        {
            _cacheid = null;
            _creationdate = new DateTime();
            _lastaccesseddate = new DateTime();
            _documentid = null;
            _querystring = null;
            _cachedata = new byte[0];
            _cachedatasize = 0;
        }

        #region Column mapped properties

        /// <summary>
        /// MaxLength: 50
        /// IsPrimaryKey: true
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public string Cacheid
        {
            get
            {
                return _cacheid;
            }
            set
            {
                // The length check applies only to non-null values, so null passes it. A
                // 51-character id throws ArgumentOutOfRangeException and leaves both the old value
                // and the flag untouched.
                if (value != null && value.Length > 50)
                    throw new ArgumentOutOfRangeException("Invalid value for Cacheid", value, value.ToString());
   
                // String != compares contents, so assigning an equal string built elsewhere does
                // not mark the item changed.
                _isChanged |= (_cacheid != value);
                _cacheid = value;
            }
        }

        /// <summary>
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public DateTime CreationDate
        {
            get
            {
                return _creationdate;
            }
            set
            {
   
                // DateTime equality compares ticks only, so the same instant with a different Kind
                // counts as unchanged.
                _isChanged |= (_creationdate != value);
                _creationdate = value;
            }
        }

        /// <summary>
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public DateTime LastAccessedDate
        {
            get
            {
                return _lastaccesseddate;
            }
            set
            {
   
                _isChanged |= (_lastaccesseddate != value);
                _lastaccesseddate = value;
            }
        }

        /// <summary>
        /// MaxLength: 100
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public string Documentid
        {
            get
            {
                return _documentid;
            }
            set
            {
                if (value != null && value.Length > 100)
                    throw new ArgumentOutOfRangeException("Invalid value for Documentid", value, value.ToString());
   
                _isChanged |= (_documentid != value);
                _documentid = value;
            }
        }

        /// <summary>
        /// MaxLength: 256
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public string QueryString
        {
            get
            {
                return _querystring;
            }
            set
            {
                if (value != null && value.Length > 256)
                    throw new ArgumentOutOfRangeException("Invalid value for QueryString", value, value.ToString());
   
                _isChanged |= (_querystring != value);
                _querystring = value;
            }
        }

        /// <summary>
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public byte[] CacheData
        {
            get
            {
                return _cachedata;
            }
            set
            {
   
                // Arrays compare by reference here. A different array with the same bytes marks
                // the item changed, while editing the bytes of the current array in place does
                // not.
                _isChanged |= !(_cachedata == value);
                _cachedata = value;
            }
        }

        /// <summary>
        /// IsPrimaryKey: false
        /// IsForeignKey: false
        /// IsNullable: false
        /// </summary>
        public long CacheDataSize
        {
            get
            {
                return _cachedatasize;
            }
            set
            {
   
                // CacheDataSize is set separately from CacheData, and nothing in this class keeps
                // it equal to CacheData.Length.
                _isChanged |= !(_cachedatasize == value);
                _cachedatasize = value;
            }
        }
        #endregion		
		#endregion
		

        #region object ID and change tracking properties
        public bool IsChanged { get { return _isChanged; } }
        public bool IsDeleted { get { return _isDeleted; } }
        /// <summary>
        /// The ID of the item is its Cacheid.
        /// </summary>
        public override string ID { get { return Cacheid; } }
        #endregion
        
        #region Methods

        /// <summary>
        /// This method marks the item as deleted.
        /// </summary>
        public void MarkAsDeleted()
        {
            _isDeleted = true;
            // Deleted items are also marked as changed.
            _isChanged = true;
        }
        
        #endregion
				
	}
}
