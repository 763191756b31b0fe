// Stands in for SharePoint 2010's service model: services, their instances on servers, service
// applications with their IIS endpoints and application pools, proxies and proxy groups.
// Service applications are reached at SHAREPOINT_SERVICES_URL (http, default
// http://localhost:32843/) or SHAREPOINT_SERVICES_HTTPS_URL (default https://localhost:32844/)
// + <InstallPath folder name>/<VirtualPath>[/<relative address>].
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Models the farm's services, their per-server instances, service applications with their IIS
    /// endpoints and application pools, and proxies with proxy groups, all as persisted objects
    /// kept in FarmStore. Each child is created under its parent through the base constructor, and
    /// cross-references such as the service, the application pool or a group's proxies are stored
    /// as ids and resolved through FarmStore each time they are read. The collection properties
    /// build a new filtered view by owner id on every access, so they reflect the store as it is at
    /// that moment.
    /// </summary>
    public enum SPIisWebServiceBindingType
    {
        Http,
        Https
    }

    public sealed class SPAdministrationLink
    {
        public SPAdministrationLink(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public sealed class SPPersistedTypeDescription
    {
        public SPPersistedTypeDescription(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }
        public string Description { get; private set; }
    }

    public sealed class SPServiceProvisioningContext
    {
        public SPServiceProvisioningContext(SPIisWebServiceApplicationPool applicationPool)
        {
            IisWebServiceApplicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool IisWebServiceApplicationPool { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SupportedServiceApplicationAttribute : Attribute
    {
        public SupportedServiceApplicationAttribute(string applicationClassId, string applicationVersion, Type applicationProxyType)
        {
            ApplicationClassId = new Guid(applicationClassId);
            ApplicationVersion = new Version(applicationVersion);
            ApplicationProxyType = applicationProxyType;
        }

        public Guid ApplicationClassId { get; private set; }
        public Version ApplicationVersion { get; private set; }
        public Type ApplicationProxyType { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IisWebServiceApplicationProxyBackupBehaviorAttribute : Attribute
    {
    }

    public interface IServiceAdministration
    {
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);
        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);
        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);
        Type[] GetApplicationTypes();
    }

    public interface IServiceProxyAdministration
    {
        SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext);
        SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType);
        Type[] GetProxyTypes();
    }

    public interface ISharedServiceApplication
    {
        Uri Uri { get; }
    }

    public class SPService : SPPersistedObject
    {
        public SPService()
        {
        }

        protected SPService(string name, SPFarm farm)
            : base(name, farm)
        {
            m_status = SPObjectStatus.Disabled;
        }

        public SPServiceApplicationCollection Applications
        {
            get { return new SPServiceApplicationCollection(Id); }
        }

        public SPServiceInstanceCollection Instances
        {
            get { return new SPServiceInstanceCollection(i => i.m_serviceId == Id); }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(Id); }
        }

        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return null;
        }

        /// <summary>Deletes the service with its applications, jobs and its instances on every server.</summary>
        public override void Delete()
        {
            foreach (SPServiceInstance instance in Instances)
            {
                instance.Delete();
            }
            base.Delete();
        }
    }

    public class SPIisWebService : SPService
    {
        public SPIisWebService()
        {
        }

        public SPIisWebService(SPFarm farm)
            : base(string.Empty, farm)
        {
        }
    }

    public sealed class SPTimerService : SPService
    {
        public SPTimerService()
        {
        }

        internal SPTimerService(SPFarm farm)
            : base("SPTimerV4", farm)
        {
            m_status = SPObjectStatus.Online;
        }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        [Persisted]
        internal Guid m_serviceId;

        public SPServiceInstance()
        {
        }

        protected SPServiceInstance(string name, SPServer server, SPService service)
            : base(name, server)
        {
            if ((object)server == null || (object)service == null)
            {
                throw new ArgumentNullException((object)server == null ? "server" : "service");
            }
            m_serviceId = service.Id;
            m_status = SPObjectStatus.Disabled;
        }

        public SPServer Server
        {
            get { return Parent as SPServer; }
        }

        public SPService Service
        {
            get { return FarmStore.Get(m_serviceId) as SPService; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        public virtual string TypeName
        {
            get { return GetType().Name; }
        }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        public SPIisWebServiceInstance()
        {
        }

        public SPIisWebServiceInstance(SPServer server, SPIisWebService service)
            : base(string.Empty, server, service)
        {
        }
    }

    public class SPServiceApplication : SPPersistedObject
    {
        public SPServiceApplication()
        {
        }

        protected SPServiceApplication(string name, SPService service)
            : base(name, service)
        {
            m_status = SPObjectStatus.Disabled;
        }

        public SPService Service
        {
            get { return Parent as SPService; }
        }

        public virtual string TypeName
        {
            get { return GetType().Name; }
        }

        public virtual Guid ApplicationClassId
        {
            get { return GetType().GUID; }
        }

        public virtual Version ApplicationVersion
        {
            get { return new Version(1, 0, 0, 0); }
        }

        public virtual SPAdministrationLink ManageLink
        {
            get { return null; }
        }

        public virtual SPAdministrationLink PropertiesLink
        {
            get { return null; }
        }

        public override void Unprovision()
        {
            Unprovision(false);
        }

        public virtual void Unprovision(bool deleteData)
        {
            Status = SPObjectStatus.Disabled;
            Update();
        }
    }

    [Serializable]
    internal sealed class SPIisWebServiceEndpoint
    {
        public string Name;
        public SPIisWebServiceBindingType BindingType;
        public string RelativeAddress;
    }

    public abstract class SPIisWebServiceApplication : SPServiceApplication, ISharedServiceApplication
    {
        [Persisted]
        internal Guid m_applicationPoolId;
        [Persisted]
        internal List<SPIisWebServiceEndpoint> m_endpoints = new List<SPIisWebServiceEndpoint>();

        protected SPIisWebServiceApplication()
        {
        }

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service)
        {
            if ((object)applicationPool == null)
            {
                throw new ArgumentNullException("applicationPool");
            }
            m_applicationPoolId = applicationPool.Id;
        }

        protected abstract string InstallPath { get; }

        protected abstract string VirtualPath { get; }

        protected virtual string DefaultEndpointName
        {
            get { return "http"; }
        }

        public SPIisWebServiceApplicationPool ApplicationPool
        {
            get { return FarmStore.Get(m_applicationPoolId) as SPIisWebServiceApplicationPool; }
        }

        /// <summary>The address of the default endpoint (else of the first one).</summary>
        public Uri Uri
        {
            get
            {
                SPIisWebServiceEndpoint endpoint = m_endpoints.FirstOrDefault(e => e.Name == DefaultEndpointName) ?? m_endpoints.FirstOrDefault();
                return endpoint == null ? null : EndpointUri(endpoint);
            }
        }

        private static SPIisWebServiceApplication _hosted;

        /// <summary>
        /// The service application the current WCF request is addressed to; outside a request (a
        /// worker thread of the service), the one this process last served, as a host process
        /// serves one application.
        /// </summary>
        public static SPIisWebServiceApplication Current
        {
            get
            {
                OperationContext operation = OperationContext.Current;
                if (operation == null)
                {
                    return _hosted == null ? null : FarmStore.Get(_hosted.Id) as SPIisWebServiceApplication ?? _hosted;
                }
                Type serviceType = operation.Host == null ? null : operation.Host.Description.ServiceType;
                List<SPIisWebServiceApplication> apps = FarmStore.All().OfType<SPIisWebServiceApplication>()
                    .Where(a => serviceType == null || a.GetType() == serviceType).ToList();
                Uri to = operation.IncomingMessageHeaders == null ? null : operation.IncomingMessageHeaders.To;
                string path = to == null ? null : to.AbsolutePath.TrimEnd('/');
                return _hosted = apps.FirstOrDefault(a => path != null && a.m_endpoints.Any(e => a.EndpointUri(e).AbsolutePath.TrimEnd('/').Equals(path, StringComparison.OrdinalIgnoreCase)))
                    ?? apps.FirstOrDefault(a => a.Status == SPObjectStatus.Online)
                    ?? apps.FirstOrDefault();
            }
        }

        public void AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType)
        {
            AddServiceEndpoint(name, bindingType, null);
        }

        public void AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType, string relativeAddress)
        {
            m_endpoints.RemoveAll(e => e.Name == (name ?? string.Empty));
            m_endpoints.Add(new SPIisWebServiceEndpoint { Name = name ?? string.Empty, BindingType = bindingType, RelativeAddress = relativeAddress ?? string.Empty });
        }

        internal Uri EndpointUri(SPIisWebServiceEndpoint endpoint)
        {
            string root = endpoint.BindingType == SPIisWebServiceBindingType.Https
                ? FarmBuilder.Setting("SHAREPOINT_SERVICES_HTTPS_URL", "https://localhost:32844/")
                : FarmBuilder.Setting("SHAREPOINT_SERVICES_URL", "http://localhost:32843/");
            string folder = InstallPath.TrimEnd('/', '\\');
            folder = folder.Substring(folder.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            string address = root.TrimEnd('/') + "/" + folder + "/" + VirtualPath;
            if (endpoint.RelativeAddress.Length > 0)
            {
                address += "/" + endpoint.RelativeAddress;
            }
            return new Uri(address);
        }
    }

    public sealed class SPProcessAccount
    {
        internal SPProcessAccount(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }

        public override string ToString()
        {
            return LoginName;
        }
    }

    public sealed class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        internal const string SystemDefaultName = "SharePoint Web Services System";

        [Persisted]
        internal string m_processAccount;

        public SPIisWebServiceApplicationPool()
        {
        }

        private SPIisWebServiceApplicationPool(string name, SPFarm farm, SPProcessAccount account)
            : base(name, farm)
        {
            m_processAccount = account.LoginName;
        }

        public SPProcessAccount ProcessAccount
        {
            get { return new SPProcessAccount(m_processAccount); }
        }

        /// <summary>
        /// The farm argument is ignored in this stub, and the name is matched case-insensitively
        /// against every pool in the store; SharePoint looks the pool up in the given farm.
        /// </summary>
        internal static SPIisWebServiceApplicationPool GetInstance(SPFarm farm, string name)
        {
            return FarmStore.All().OfType<SPIisWebServiceApplicationPool>()
                .FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal static SPIisWebServiceApplicationPool EnsureSystemDefault()
        {
            SPFarm farm = SPFarm.Local;
            SPIisWebServiceApplicationPool pool = GetInstance(farm, SystemDefaultName);
            if ((object)pool == null)
            {
                pool = Create(farm, SystemDefaultName, new SPProcessAccount(SPUserToken.SystemLogin));
                pool.Update();
            }
            return pool;
        }

        internal static SPIisWebServiceApplicationPool Create(SPFarm farm, string name, SPProcessAccount processAccount)
        {
            return new SPIisWebServiceApplicationPool(name, farm, processAccount);
        }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        public SPServiceProxy()
        {
        }

        protected SPServiceProxy(string name, SPFarm farm)
            : base(name, farm)
        {
            m_status = SPObjectStatus.Disabled;
        }

        public virtual string TypeName
        {
            get { return GetType().Name; }
        }

        public SPServiceApplicationProxyCollection ApplicationProxies
        {
            get { return new SPServiceApplicationProxyCollection(Id); }
        }
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        public SPIisWebServiceProxy()
        {
        }

        public SPIisWebServiceProxy(SPFarm farm)
            : base(string.Empty, farm)
        {
        }
    }

    public class SPServiceApplicationProxy : SPPersistedObject
    {
        public SPServiceApplicationProxy()
        {
        }

        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy)
            : base(name, serviceProxy)
        {
            m_status = SPObjectStatus.Disabled;
        }

        public virtual string TypeName
        {
            get { return GetType().Name; }
        }

        public override void Unprovision()
        {
            Unprovision(false);
        }

        public virtual void Unprovision(bool deleteData)
        {
            Status = SPObjectStatus.Disabled;
            Update();
        }

        /// <summary>Opens &lt;path&gt;/client.config as a configuration.</summary>
        protected virtual Configuration OpenClientConfiguration(string path)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(path, "client.config");
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }

    public class SPIisWebServiceApplicationProxy : SPServiceApplicationProxy
    {
        [Persisted]
        internal Uri m_serviceEndpointUri;

        public SPIisWebServiceApplicationProxy()
        {
        }

        protected SPIisWebServiceApplicationProxy(string name, SPIisWebServiceProxy serviceProxy, Uri serviceEndpointUri)
            : base(name, serviceProxy)
        {
            m_serviceEndpointUri = serviceEndpointUri;
        }
    }

    public sealed class SPServiceApplicationProxyGroup : SPPersistedObject
    {
        /// <summary>Proxy ids, ';'-separated.</summary>
        [Persisted]
        internal string m_proxyIds = string.Empty;

        public SPServiceApplicationProxyGroup()
        {
        }

        internal SPServiceApplicationProxyGroup(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        /// <summary>The farm's default group (the one with an empty name).</summary>
        public static SPServiceApplicationProxyGroup Default
        {
            get { return FarmStore.All().OfType<SPServiceApplicationProxyGroup>().FirstOrDefault(g => g.Name.Length == 0); }
        }

        public override string DisplayName
        {
            get { return Name.Length == 0 ? "[default]" : Name; }
        }

        public IEnumerable<SPServiceApplicationProxy> Proxies
        {
            get
            {
                return m_proxyIds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(id => FarmStore.Get(new Guid(id)) as SPServiceApplicationProxy)
                    .Where(p => (object)p != null).ToList();
            }
        }

        public void Add(SPServiceApplicationProxy proxy)
        {
            if (!Proxies.Contains(proxy))
            {
                m_proxyIds += proxy.Id + ";";
            }
        }

        public void Remove(Guid proxyId)
        {
            m_proxyIds = m_proxyIds.Replace(proxyId + ";", string.Empty);
        }

        public bool ContainsType(Type serviceApplicationProxyType)
        {
            return Proxies.Any(p => serviceApplicationProxyType.IsInstanceOfType(p));
        }
    }
}
