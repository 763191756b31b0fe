using System.Text;

namespace Evviria.WebReader.Common.Utils
{
    public static class StringUtils
    {
        public static string FromUtf8ByteArray(byte[] data)
        {
            return Encoding.UTF8.GetString(data);
        }

        /// <summary>
        /// Writes every UTF-8 byte of the name as %XX, the form Internet Explorer decodes in a
        /// Content-Disposition file name; e.g. "a b.pdf" gives "%61%20%62%2E%70%64%66".
        /// </summary>
        public static string FileNameToHexString(string fileName)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(fileName))
            {
                sb.Append('%');
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
