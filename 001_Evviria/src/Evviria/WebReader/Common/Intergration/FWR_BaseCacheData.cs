/*
 * Abstract cached payload that subclasses expose as a byte array, a stream, and a descriptive
 * string.
 */
namespace Evviria.WebReader.Common.Intergration
{
    public abstract class FWR_BaseCacheData
    {
        public abstract byte[] GetData();
        public abstract System.IO.Stream GetStream();
        public abstract string GetRepresentationInfo();
    }
}
