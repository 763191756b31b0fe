/*
 * Exposes conversion work as a WCF service. One service instance handles concurrent calls, so the
 * shared manager and environment fields are used in parallel. ProcessRequest rejects a null
 * request and forwards everything else to the manager. GetCacheItem returns a file's bytes only
 * when the file exists and the manager accepts its path as a local cache path.
 */
using System;
using System.Linq;
using System.ServiceModel;
using System.Web;
using Evviria.WebReader.Common.Envrionment;
using System.IO;

namespace Evviria.WebReader.Conversion.Framework.Remoting
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class BaseConversionService:IConversionService
    {
       /// <summary>
       /// Conversion service's running envrioment
       /// </summary>
        protected IConversionServiceEnvrionment _env;
        #region Public methods
    
       /// <summary>
       /// Construct a conversion service for client
       /// </summary>
       /// <param name="env">Conversion service's running envrioment</param>
       /// <param name="manager">Conversion manager</param> 
        public BaseConversionService(IConversionServiceEnvrionment env,ConversionManager manager)
        {
            _env = env;
            _manager = manager;
        }

        /// <summary>
        /// Leaves both fields null; the other members depend on _manager being set before they are
        /// called.
        /// </summary>
        public BaseConversionService()
        {
            _env = null;
            _manager = null;
        }

        public ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            if (request == null)
                throw new ArgumentException("Null request in ProcessRequest");
            return _manager.ProcessRequest(request);
        }

        public ConversionResponse GetCacheItem(string localPath)
        {
            ConversionResponse resp = null;
            try
            {
                // Both checks must pass, so an existing file outside the cache yields
                // ItemNotGenerated rather than its contents.
                if (System.IO.File.Exists(localPath) && _manager.IsLocalCachePath(localPath))
                {
                    resp = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    resp.Data = System.IO.File.ReadAllBytes(localPath);
                }
                else
                {
                    resp = new ConversionResponse(ConversionState.ItemNotGenerated, FXPDFError.ERROR_SUCCESS);
                }
            }
            catch (System.Exception)
            {
                resp = null;
            }
            return resp;
        }

        #endregion

        #region Protected fields 
        /// <summary>
        /// Conversion manager to handle conversion requests
        /// </summary>
        protected ConversionManager _manager;
        #endregion
    }
   
}
