using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;


namespace Evviria.WebReader.Conversion.Storage
{
    /// <summary>
    /// Holds no data and declares no members besides the parameterless constructor.
    /// </summary>
    public class MemoryCache
    {

        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="MemoryCache"/> class.
        /// </summary>
        public MemoryCache()
        {
        }
        #endregion

    }
}
