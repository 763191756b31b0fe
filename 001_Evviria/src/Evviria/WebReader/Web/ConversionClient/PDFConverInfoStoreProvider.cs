using Amib.Threading.Internal;
using IBatisNet.DataMapper;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;

namespace Evviria.WebReader.Web.ConversionClient
{
    /// <summary>
    /// DataProvider for operate ConverInfo.
    /// </summary>
    public class PDFConverInfoStoreProvider
    {
        #region Constructor
        /// <summary>
        /// The constructor.
        /// </summary>
        public PDFConverInfoStoreProvider()
        {
        }
        #endregion

    }
}
