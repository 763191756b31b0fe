/*
 * Copies a seekable stream's whole content into a byte array and leaves the position back at the
 * start.
 */
#region using
using System.IO;
#endregion

namespace Evviria.WebReader.Common.Utils
{
    public static class StreamUtils
    {
        public static byte[] StreamToBytes(Stream stream)  
        {
            byte[] bytes = new byte[stream.Length];
            stream.Seek(0, SeekOrigin.Begin);
            stream.Read(bytes, 0, bytes.Length);
            stream.Seek(0, SeekOrigin.Begin);
            return bytes;
        }
    }
}
