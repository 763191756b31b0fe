/*
 * Wraps a .NET stream so that its bytes can be read into unmanaged memory by way of a managed
 * buffer. The constructor rewinds the stream, so sequential ReadBlock calls start at offset zero.
 * ReadBlockEx seeks to an absolute offset and so moves the shared position, and later ReadBlock
 * calls continue from there.
 */
using System;
using System.IO;
using System.Web;
using System.Runtime.InteropServices;

namespace Evviria.WebReader.Conversion.Framework
{
    public class FWR_FileRead
    {
        private Stream m_Stream = null;

        public FWR_FileRead(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentException("stream should not be null in FWR_FileRead Constructor.");
            }
            m_Stream = stream;
            m_Stream.Seek(0, SeekOrigin.Begin);
        }

        public long GetSize()
        {
            return m_Stream.Length;
        }

        public void Release()
        {
        }

        public bool IsEOF()
        {
            return m_Stream.Position == m_Stream.Length ? true : false;
        }

        public long GetPosition()
        {
            return m_Stream.Position;
        }

        public long ReadBlock(IntPtr buffer, long size)
        {
            byte[] data = new byte[size];
            int readcount = m_Stream.Read(data, 0, (int)size);
            // A zero-length read means the end of the stream, so nothing is copied; otherwise only
            // the bytes actually read are copied.
            if (readcount <= 0)
                return 0;
            Marshal.Copy(data, 0, buffer, readcount);
            return readcount;
        }

        public bool ReadBlockEx(IntPtr buffer, long offset, long size)
        {
            m_Stream.Seek(offset, SeekOrigin.Begin);
            byte[] data = new byte[size];
            int readcount = m_Stream.Read(data, 0, (int)size);
            // A short read counts as failure and copies nothing: for example, asking for 100 bytes
            // at offset 950 of a 1000-byte stream reads 50 and returns false.
            if (readcount < size)
            {
                return false;
            }
            if (readcount > 0)
            {
                Marshal.Copy(data, 0, buffer, readcount);
            }
            return true;
        }
    }
}
