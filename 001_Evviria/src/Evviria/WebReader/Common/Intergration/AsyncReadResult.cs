/*
 * Holds the outcome of an asynchronous read: a byte count and whether the read was aborted, both
 * set through public properties.
 */
namespace Evviria.WebReader.Common.Intergration
{
    public class AsyncReadResult
    {
        long _nBytesRead;
        bool _bAborted;

        public AsyncReadResult()
        {
            _nBytesRead = -1;
            _bAborted = false;
        }
        
	    public int BytesReaded
        {
            get;
            set;
        }

        public bool Aborted
        {
            get;
            set;
        }
    }  //end of AsyncReadResult
}
