/*
 * WCF contract for the conversion service. Extra serializable types are resolved through
 * WCFKnownTypesHelper.GetKnownTypes.
 */
using System.ServiceModel;

using Evviria.WebReader.Common.Intergration;


namespace Evviria.WebReader.Conversion.Framework.Remoting
{
    /// <summary>
    /// IConversionService
    /// </summary>
    [ServiceContract]
    [ServiceKnownType("GetKnownTypes", typeof(WCFKnownTypesHelper))]
    public interface IConversionService
    {
        /// <summary>
        /// Handles a conversion request of any subtype of AbstractConversionRequest.
        /// </summary>
        [OperationContract]
        ConversionResponse ProcessRequest(AbstractConversionRequest request);

        /// <summary>
        /// Fetches a cached item by its local path.
        /// </summary>
        [OperationContract]
        ConversionResponse GetCacheItem(string localPath);
    }

}
