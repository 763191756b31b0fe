namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// Reasons a page image could not be sent. The server-busy code is one of the states the page
    /// image handler answers with 202, so the client asks again later.
    /// </summary>
    public class FXCreateImgErrInfo
    {
        public static readonly int ERROR_CREATE_IMG_FAILED = 2;
        public static readonly int ERROR_SERVER_BUSY = 3;
    }
}
