// Stands in for SharePoint 2010's service application plumbing on the client side (service
// context, proxy lookup, load balancing) and the WCF helpers. Claims authentication is not
// modelled: channels and hosts are used as their configuration makes them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPServiceAuthenticationMode
    {
        NotSet,
        Claims,
        Windows
    }

    public enum SPServiceLoadBalancerStatus
    {
        Succeeded,
        Failed
    }

    public sealed class SPServiceContext
    {
        private readonly SPServiceApplicationProxyGroup _group;

        private SPServiceContext(SPServiceApplicationProxyGroup group)
        {
            _group = group;
        }

        /// <summary>The scoped context, else the one of the current request's site; null outside both.</summary>
        public static SPServiceContext Current
        {
            get
            {
                if (SPServiceContextScope.CurrentContext != null)
                {
                    return SPServiceContextScope.CurrentContext;
                }
                SPContext context = SPContext.Current;
                return context == null ? null : GetContext(context.Site);
            }
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            SPWebApplication app = site.WebApplication;
            return new SPServiceContext((object)app == null ? SPServiceApplicationProxyGroup.Default : app.ServiceApplicationProxyGroup);
        }

        /// <summary>The first proxy of that type in the web application's proxy group; null when there is none.</summary>
        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return (object)_group == null ? null : _group.Proxies.FirstOrDefault(p => serviceApplicationProxyType.IsInstanceOfType(p));
        }
    }

    public sealed class SPServiceContextScope : IDisposable
    {
        [ThreadStatic]
        private static SPServiceContext _current;

        private readonly SPServiceContext _previous;

        public SPServiceContextScope(SPServiceContext serviceContext)
        {
            _previous = _current;
            _current = serviceContext;
        }

        internal static SPServiceContext CurrentContext
        {
            get { return _current; }
        }

        public void Dispose()
        {
            _current = _previous;
        }
    }

    [Serializable]
    public abstract class SPServiceLoadBalancer
    {
        private readonly Uri m_applicationAddress;
        private bool m_provisioned;

        protected SPServiceLoadBalancer(Uri applicationAddress)
        {
            m_applicationAddress = applicationAddress;
        }

        public virtual void Provision()
        {
            m_provisioned = true;
        }

        public virtual void Unprovision()
        {
            m_provisioned = false;
        }

        public abstract SPServiceLoadBalancerContext BeginOperation();

        /// <summary>
        /// The endpoint addresses of the application: one per server where its service has an online
        /// instance. An address that is no farm application's is used as it is. Refused until provisioned.
        /// </summary>
        protected IList<Uri> GetEndpointAddresses()
        {
            if (!m_provisioned)
            {
                throw new InvalidOperationException("The load balancer for " + m_applicationAddress + " is not provisioned.");
            }
            SPIisWebServiceApplication app = SPFarm.Local.Services.SelectMany(s => s.Applications).OfType<SPIisWebServiceApplication>()
                .FirstOrDefault(a => a.m_endpoints.Any(e => a.EndpointUri(e) == m_applicationAddress));
            if ((object)app == null)
            {
                return new[] { m_applicationAddress };
            }
            int servers = app.Service.Instances.Count(i => i.Status == SPObjectStatus.Online);
            if (app.Status != SPObjectStatus.Online || servers == 0)
            {
                throw new EndpointNotFoundException("There are no addresses available for this application: " + app.Name
                    + " is not online or no instance of its service is started.");
            }
            return Enumerable.Repeat(m_applicationAddress, servers).ToList();
        }
    }

    [Serializable]
    public sealed class SPRoundRobinServiceLoadBalancer : SPServiceLoadBalancer
    {
        [NonSerialized]
        private int _next;

        public SPRoundRobinServiceLoadBalancer(Uri applicationAddress)
            : base(applicationAddress)
        {
        }

        public override SPServiceLoadBalancerContext BeginOperation()
        {
            IList<Uri> addresses = GetEndpointAddresses();
            int index = System.Threading.Interlocked.Increment(ref _next);
            return new SPServiceLoadBalancerContext(addresses[(index & int.MaxValue) % addresses.Count]);
        }
    }

    public sealed class SPServiceLoadBalancerContext
    {
        internal SPServiceLoadBalancerContext(Uri endpointAddress)
        {
            EndpointAddress = endpointAddress;
            Status = SPServiceLoadBalancerStatus.Succeeded;
        }

        public Uri EndpointAddress { get; private set; }
        public SPServiceLoadBalancerStatus Status { get; set; }

        /// <summary>
        /// Does nothing in this stub, so setting Status to Failed changes nothing here; in
        /// SharePoint, ending the operation reports its status back to the load balancer.
        /// </summary>
        public void EndOperation()
        {
        }
    }

    public static class SPChannelFactoryOperations
    {
        /// <summary>
        /// Empty here, so the authentication mode is ignored; SharePoint's version sets up the
        /// factory's credentials for that mode.
        /// </summary>
        public static void ConfigureCredentials<TChannel>(ChannelFactory<TChannel> channelFactory, SPServiceAuthenticationMode authenticationMode)
        {
        }

        /// <summary>
        /// Creates a plain channel to the address; SharePoint's version creates one that carries
        /// the logged-on user's identity to the service.
        /// </summary>
        public static TChannel CreateChannelActingAsLoggedOnUser<TChannel>(ChannelFactory<TChannel> channelFactory, EndpointAddress address)
        {
            return channelFactory.CreateChannel(address);
        }
    }

    public static class SPServiceHostOperations
    {
        /// <summary>
        /// Empty here, so the mode is ignored; SharePoint's version sets up the host's
        /// authentication for that mode.
        /// </summary>
        public static void Configure(ServiceHostBase serviceHost, SPServiceAuthenticationMode authenticationMode)
        {
        }
    }
}
