/*
 * Routes conversion requests from SharePoint to the Evviria web reader service over WCF. Invoke
 * resolves this proxy from a service context and runs caller code inside that context's scope.
 * ProcessRequest goes through ExecuteOnChannel, which takes an endpoint from the round-robin load
 * balancer, gets a channel from GetChannel and runs the call. GetChannel reuses one channel
 * factory per URI scheme, shared across threads under a lock. Provision and Unprovision also
 * provision or remove the load balancer, then persist the proxy with Update.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint.Administration;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Configuration;
using System.Collections;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Conversion.Framework.Remoting;
using Evviria.WebReader.Intergration.Sharepoint.Helper;

namespace Evviria.WebReader.Intergration.Sharepoint.Client
{
    /// <summary>
    /// The simulated remoting process for evviria web reader service under sharepoint platform.
    /// </summary>
    [Guid("2AD7E2A1-B6F4-4604-9B44-90A030584BDA")]
    [IisWebServiceApplicationProxyBackupBehavior]
    public class ConversionServiceApplicationProxy : SPIisWebServiceApplicationProxy
    {

        internal delegate void CodeToRunOnApplicationProxy(ConversionServiceApplicationProxy appProxy);
        private delegate void CodeToRunOnChannel(IConversionService contract);
        /// <summary>
        /// Maps an endpoint configuration name ("http" or "https") to its
        /// ChannelFactory&lt;IConversionService&gt;, so at most two factories are built; guarded by
        /// _channelFactoryLock.
        /// </summary>
        private Hashtable _cachedChannelFactory = null;

        private object _channelFactoryLock = new object();

        /// <summary>
        /// Sets up only the factory cache; _loadBalancer stays null here, which is why Provision
        /// and Unprovision check it before use.
        /// </summary>
        public ConversionServiceApplicationProxy()
        {
            _cachedChannelFactory = new Hashtable();
        }

        /// <summary>
        /// Saved with the proxy object, so the balancer built in the constructor is kept between
        /// loads.
        /// </summary>
        [Persisted]
        private SPServiceLoadBalancer _loadBalancer;
        public ConversionServiceApplicationProxy(string name, ConversionServiceProxy proxy, Uri serviceAddress)
            : base(name, proxy, serviceAddress)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (null == proxy)
            {
                throw new ArgumentNullException("serviceProxy");
            }
            if (null == serviceAddress)
            {
                throw new ArgumentNullException("serviceApplicationAddress");
            }

            // A round-robin balancer seeded with the one service address; ExecuteOnChannel asks it
            // for an endpoint on every call.
            _loadBalancer = new SPRoundRobinServiceLoadBalancer(serviceAddress);
            _cachedChannelFactory = new Hashtable();
        }

        private ChannelFactory<T> CreateChannelFactory<T>(string endpointConfigName)
        {
            // The client configuration is read from this folder under the SharePoint setup path
            // and passed to ConfigurationChannelFactory below.
            string myPath = SPUtility.GetGenericSetupPath(@"WebClients\EvviriaWebReaderService");
            Configuration genericIisWebClientConfig = OpenClientConfiguration(myPath);
            // The endpoint name must match an endpoint defined in the client configuration under
            // WebClients\EvviriaWebReaderService.
            ChannelFactory<T> channelFactory = new ConfigurationChannelFactory<T>(endpointConfigName, genericIisWebClientConfig, null);
            SPChannelFactoryOperations.ConfigureCredentials(channelFactory, SPServiceAuthenticationMode.NotSet);
            return channelFactory;
        }

        internal static void Invoke(SPServiceContext serviceContext, CodeToRunOnApplicationProxy codeBlock)
        {
            if (serviceContext == null)
            {
                throw new ArgumentNullException("serviceContext");
            }

            ConversionServiceApplicationProxy appProxy =
              (ConversionServiceApplicationProxy)serviceContext.GetDefaultProxy(
                    typeof(ConversionServiceApplicationProxy));
            if (null == appProxy)
            {
                throw new InvalidOperationException(
                    "Unable to obtain object reference to the evviria web reader conversion service application proxy.");
            }

            // The scope makes serviceContext current while codeBlock runs and is disposed
            // afterwards, even if codeBlock throws.
            using (new SPServiceContextScope(serviceContext))
            {
                codeBlock(appProxy);
            }
        }

        private string GetEndpointConfigName(Uri address)
        {
            string endpointName;
            if (address.Scheme == Uri.UriSchemeHttp)
            {
                endpointName = "http";
            }
            else if (address.Scheme == Uri.UriSchemeHttps)
            {
                endpointName = "https";
            }
            else
            {
                throw new NotSupportedException("Unsupported endpoint address.");
            }
            return endpointName;
        }
        public IConversionService GetChannel(Uri address)
        {
            string endpointName = GetEndpointConfigName(address);
            ChannelFactory<IConversionService> channelFactory = null;

            // Holding the lock across the check and the Add stops two threads from both creating a
            // factory for one key, where the second Add would throw on the duplicate.
            Monitor.Enter(_channelFactoryLock);
            try
            {
                if (this._cachedChannelFactory == null)
                {
                    _cachedChannelFactory = new Hashtable();
                }
                if (!_cachedChannelFactory.ContainsKey(endpointName))
                {
                    channelFactory = this.CreateChannelFactory<IConversionService>(endpointName);
                    _cachedChannelFactory.Add(endpointName, channelFactory);
                }
                else
                {
                    channelFactory = _cachedChannelFactory[endpointName] as ChannelFactory<IConversionService>;
                }
            }
            finally
            {
                Monitor.Exit(_channelFactoryLock);
            }
            // The factory is shared, but each call gets a new channel that acts as the logged-on
            // user.
            return SPChannelFactoryOperations.CreateChannelActingAsLoggedOnUser<IConversionService>(channelFactory, new EndpointAddress(address));
        }

        private void ExecuteOnChannel(string operationName, CodeToRunOnChannel codeBlock)
        {
            // Every call is bracketed by BeginOperation and EndOperation, and the outer finally
            // ends the operation even when getting the channel fails.
            SPServiceLoadBalancerContext lbContext = _loadBalancer.BeginOperation();
            try
            {
                IConversionService channel = GetChannel(lbContext.EndpointAddress);
                try
                {
                    // Close runs only when codeBlock succeeds; if codeBlock throws, the finally
                    // below aborts the channel instead.
                    codeBlock(channel);
                    ((IChannel)channel).Close();
                }
                catch (TimeoutException)
                {
                    // Marking the context Failed reports this endpoint to the balancer. Only
                    // timeouts and endpoint-not-found do this; other exceptions pass through
                    // without a status change.
                    lbContext.Status = SPServiceLoadBalancerStatus.Failed;
                    throw;
                }
                catch (EndpointNotFoundException)
                {
                    lbContext.Status = SPServiceLoadBalancerStatus.Failed;
                    throw;
                }
                finally
                {
                    // Anything not cleanly closed, whether after an exception or a failed Close,
                    // is aborted so the channel is released.
                    if (((IChannel)channel).State != CommunicationState.Closed)
                    {
                        ((IChannel)channel).Abort();
                    }
                }
            }
            finally
            {
                lbContext.EndOperation();
            }
        }
        public override string TypeName
        {
            get
            {
                return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceApplicationProxyType;", false);
            }

        }
        public override void Provision()
        {
            // Ensure the load balancer is provisioned
            if (null != _loadBalancer)
            {
                // The balancer is provisioned before the base proxy, and Update then saves the
                // proxy's state.
                _loadBalancer.Provision();
            }

            base.Provision();
            this.Update();
        }
        public override void Unprovision(bool deleteData)
        {
            // Ensure the load balancer is unprovisioned
            if (null != _loadBalancer)
            {
                // The balancer is removed first, then the base proxy, and Update saves the change.
                _loadBalancer.Unprovision();
            }

            base.Unprovision(deleteData);
            this.Update();
        }
        /// <summary>
        /// Parses a string address and compares schemes without regard to case. Unlike
        /// GetEndpointConfigName, it throws InvalidOperationException for schemes other than http
        /// and https.
        /// </summary>
        private static string GetEndpointName(string endpointAddress)
        {
            Uri endpointUri = new Uri(endpointAddress);

            if (endpointUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return "https";
            }
            if (!endpointUri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("The specified address is not a valid endpoint.");
            }
            return "http";
        }

        public ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            ConversionResponse processResult = null;
            ExecuteOnChannel("ProcessRequest", delegate(IConversionService channel)
            {
                // The result is captured through the closure; if the call throws, the exception
                // propagates and the method does not return.
                processResult = channel.ProcessRequest(request);
            });
            return processResult;
        }
    }
}
