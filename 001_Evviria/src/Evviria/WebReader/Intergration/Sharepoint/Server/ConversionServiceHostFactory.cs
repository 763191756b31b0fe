using System;
using System.ServiceModel.Activation;
using System.ServiceModel;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Common.Intergration;

namespace Evviria.WebReader.Intergration.Sharepoint.Server
{
    public class ConversionServiceHostFactory : ServiceHostFactory
    {
        /// <summary>
        /// Hosts the conversion service application with the portal's claims authentication applied
        /// to the WCF host before it opens.
        /// </summary>
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            // The contract's known types, read as the host is built, include the adapters' document
            // and user types. Adapters that fail here (no task database yet) are built again by the
            // first request.
            try
            {
                ReaderAppContext.InitContext(new string[] { SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService\\Config\\adapters.xml") });
            }
            catch (Exception e)
            {
                Evviria.WebReader.Common.Logger.Error("Unexpected exception while init the adapters of the conversion service.", e);
            }
            var host = new ServiceHost(typeof(ConversionServiceApplication), baseAddresses);
            SPServiceHostOperations.Configure(host, SPServiceAuthenticationMode.Claims);
            return host;
        }
    }
}
