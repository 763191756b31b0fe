/*
 * Holds a byte buffer with a caller-supplied length and a last-read time that starts at the UTC
 * construction time. SetData replaces the buffer and length without touching that time, which only
 * SetLastRead changes.
 */
using System;
using System.Threading;

namespace Evviria.WebReader.Conversion.Storage
{
    public class DataCacheBlock
    {
        private byte[] _data;
        private DateTime _lastTimeRead;
        private string _description;
        private long _length;
        private ReaderWriterLock _lock;

        public DataCacheBlock(string description, byte[] data, long length)
        {
            _description = description;
            _data = data;
            _length = length;
            _lastTimeRead = DateTime.UtcNow;
            _lock = new ReaderWriterLock();
        }

        public void SetData(byte[] data, long length)
        {
            _data = data;
            _length = length;
        }

        public void SetLastRead(DateTime dateTime)
        {
            _lastTimeRead = dateTime;
        }

        public byte[] Data
        {
            // Returns the stored array itself, so a caller's changes to it show in the block.
            get { return _data; }
        }

        public long Length
        {
            get { return _length; }
        }
    }
}
