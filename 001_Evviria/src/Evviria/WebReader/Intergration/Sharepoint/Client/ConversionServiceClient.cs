#region using
using System;
using System.ServiceModel;
using Microsoft.SharePoint;
using Evviria.WebReader.Conversion.Framework;
#endregion

namespace Evviria.WebReader.Intergration.Sharepoint.Client
{
    /// <summary>
    /// Client that can be used to communicate with the conversion service application.
    /// </summary>
    public sealed class ConversionServiceClient
    {
        /// <summary>
        /// The service context which contains the URI for the SharePoint site.
        /// </summary>
        private SPServiceContext _serviceContext;
        
        /// <summary>
        /// Consruct a ConversionServiceClient that will call the service for the given service context.
        /// </summary>
        public ConversionServiceClient(SPServiceContext serviceContext)
        {
            // The context is required, because every request is routed through it to the service
            // application proxy.
            if (serviceContext == null)
                throw new ArgumentNullException("serviceContext");

            _serviceContext = serviceContext;
        }

        /// <summary>
        /// Send a conversion request to the conversion service application and return its response.
        /// </summary>
        /// <param name="request">Conversion request to process.</param>
        /// <returns>Response returned by the conversion service.</returns>
        public ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            // The response is captured by the callback. It remains null if Invoke never runs the
            // callback.
            ConversionResponse response = null;

            ConversionServiceApplicationProxy.Invoke(_serviceContext, (ConversionServiceApplicationProxy proxy) =>
            {
                response = proxy.ProcessRequest(request);

                return;
            });

            return response;
        }
    }
}
