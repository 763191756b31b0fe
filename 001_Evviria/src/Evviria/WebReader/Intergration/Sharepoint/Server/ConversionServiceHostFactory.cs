using System;
using System.ServiceModel.Activation;
using System.ServiceModel;
using Microsoft.SharePoint;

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
            var result = new ServiceHost(typeof(ConversionServiceApplication), baseAddresses);
            SPServiceHostOperations.Configure(result, SPServiceAuthenticationMode.Claims);
            return result;
        }
    }
}
