// Stands in for SharePoint 2010's farm, servers and the typed collections of persisted objects.
// A farm folder without a farm gets a new one-server farm (see FarmBuilder).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    public enum SPObjectStatus
    {
        Online,
        Disabled,
        Offline,
        Unprovisioning,
        Provisioning,
        Upgrading
    }

    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer,
        SingleServerFarm
    }

    /// <summary>
    /// Verbose is 5 and Medium is 15 here, so Medium has the same value as Monitorable, and
    /// converting 15 to text may give either name; in SharePoint, Verbose is 100 and Medium is 50.
    /// </summary>
    public enum TraceSeverity
    {
        None = 0,
        Verbose = 5,
        Medium = 15,
        High = 20,
        Monitorable = 15,
        Unexpected = 10
    }

    public enum EventSeverity
    {
        None = 0,
        ErrorCritical = 1,
        Error = 2,
        Warning = 3,
        Information = 4,
        Verbose = 5
    }

    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public sealed class SPFarm : SPPersistedObject
    {
        private static Guid _localId;

        /// <summary>Ids of the farm-scoped features that Enable-SPFeature activated.</summary>
        [Persisted]
        internal string m_activeFeatures = string.Empty;

        public SPFarm()
        {
        }

        /// <summary>The farm kept in the folder named by SHAREPOINT_FARM, created there on first use.</summary>
        public static SPFarm Local
        {
            // A machine with no farm gets one built by FarmBuilder, unlike SharePoint, where
            // SPFarm.Local is null when the machine has not joined a farm.
            get
            {
                SPFarm farm = FarmStore.Get(_localId) as SPFarm;
                if ((object)farm == null)
                {
                    farm = FarmStore.All().OfType<SPFarm>().FirstOrDefault() ?? FarmBuilder.Create();
                    _localId = farm.Id;
                }
                return farm;
            }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(Id); }
        }

        public SPServiceProxyCollection ServiceProxies
        {
            get { return new SPServiceProxyCollection(Id); }
        }

        public SPServerCollection Servers
        {
            get { return new SPServerCollection(Id); }
        }

        public SPTimerService TimerService
        {
            get { return Services.GetValue<SPTimerService>(); }
        }

        internal bool IsFeatureActive(Guid featureId)
        {
            return m_activeFeatures.Contains(featureId + ";");
        }

        /// <summary>Records the feature as (in)active and saves the farm.</summary>
        internal void SetFeatureActive(Guid featureId, bool active)
        {
            m_activeFeatures = m_activeFeatures.Replace(featureId + ";", string.Empty) + (active ? featureId + ";" : string.Empty);
            Update();
        }

        public SPPersistedObject GetObject(Guid id)
        {
            return FarmStore.Get(id);
        }

        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            return FarmStore.All().FirstOrDefault(o => o.GetType() == type && o.m_parentId == parentId
                && string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public sealed class SPServer : SPPersistedObject
    {
        [Persisted]
        internal SPServerRole m_role;

        public SPServer()
        {
        }

        internal SPServer(string name, SPFarm farm, SPServerRole role)
            : base(name, farm)
        {
            m_role = role;
        }

        /// <summary>This machine; a machine the farm does not know yet joins it as a single server.</summary>
        public static SPServer Local
        {
            // A machine the farm does not list is added as a SingleServer and saved, unlike
            // SharePoint, where SPServer.Local is null for a server outside the farm.
            get
            {
                SPFarm farm = SPFarm.Local;
                Func<SPServer, bool> isThis = s => string.Equals(s.Name, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                SPServer server = farm.Servers.FirstOrDefault(isThis);
                if ((object)server == null)
                {
                    using (FileLock.Acquire(Path.Combine(FarmStore.Root, "farm.lock")))
                    {
                        server = farm.Servers.FirstOrDefault(isThis);
                        if ((object)server == null)
                        {
                            server = new SPServer(Environment.MachineName, farm, SPServerRole.SingleServer);
                            server.Update();
                        }
                    }
                }
                return server;
            }
        }

        public SPServerRole Role
        {
            get { return m_role; }
        }

        public SPServiceInstanceCollection ServiceInstances
        {
            get { return new SPServiceInstanceCollection(o => o.m_parentId == Id); }
        }
    }

    /// <summary>A live view of the farm's objects of one kind, read from the farm folder on each use.</summary>
    public class SPPersistedChildCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        private readonly Func<T, bool> _filter;

        internal SPPersistedChildCollection(Guid parentId)
            : this(o => o.m_parentId == parentId)
        {
        }

        internal SPPersistedChildCollection(Func<T, bool> filter)
        {
            _filter = filter;
        }

        internal List<T> Items
        {
            get { return FarmStore.All().OfType<T>().Where(_filter).ToList(); }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[Guid id]
        {
            get { return Items.FirstOrDefault(o => o.Id == id); }
        }

        public T this[string name]
        {
            get { return Items.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>The first object of exactly type U (else of a type derived from U).</summary>
        public U GetValue<U>() where U : T
        {
            List<U> all = Items.OfType<U>().ToList();
            return all.FirstOrDefault(o => o.GetType() == typeof(U)) ?? all.FirstOrDefault();
        }

        public U GetValue<U>(string name) where U : T
        {
            return Items.OfType<U>().FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public U GetValue<U>(Guid id) where U : T
        {
            return Items.OfType<U>().FirstOrDefault(o => o.Id == id);
        }

        public void Remove(Guid id)
        {
            T item = this[id];
            if ((object)item != null)
            {
                item.Delete();
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPServiceCollection : SPPersistedChildCollection<SPService>
    {
        internal SPServiceCollection(Guid farmId) : base(farmId) { }
    }

    public sealed class SPServiceProxyCollection : SPPersistedChildCollection<SPServiceProxy>
    {
        internal SPServiceProxyCollection(Guid farmId) : base(farmId) { }
    }

    public sealed class SPServerCollection : SPPersistedChildCollection<SPServer>
    {
        internal SPServerCollection(Guid farmId) : base(farmId) { }
    }

    public sealed class SPServiceInstanceCollection : SPPersistedChildCollection<SPServiceInstance>
    {
        internal SPServiceInstanceCollection(Func<SPServiceInstance, bool> filter) : base(filter) { }
    }

    public sealed class SPServiceApplicationCollection : SPPersistedChildCollection<SPServiceApplication>
    {
        internal SPServiceApplicationCollection(Guid serviceId) : base(serviceId) { }
    }

    public sealed class SPServiceApplicationProxyCollection : SPPersistedChildCollection<SPServiceApplicationProxy>
    {
        internal SPServiceApplicationProxyCollection(Guid serviceProxyId) : base(serviceProxyId) { }
    }

    public sealed class SPJobDefinitionCollection : SPPersistedChildCollection<SPJobDefinition>
    {
        internal SPJobDefinitionCollection(Guid parentId) : base(parentId) { }
    }

    public sealed class SPWebApplicationCollection : SPPersistedChildCollection<SPWebApplication>
    {
        internal SPWebApplicationCollection(Guid webServiceId) : base(webServiceId) { }
    }

    /// <summary>
    /// Creates a new farm in an empty farm folder: this server, the content and administration web
    /// services, the timer service, the default proxy group, the content web application
    /// (SHAREPOINT_WEBAPP_URL) with a team site at "/", and Central Administration (SHAREPOINT_CA_URL).
    /// </summary>
    internal static class FarmBuilder
    {
        public static SPFarm Create()
        {
            Directory.CreateDirectory(FarmStore.Root);
            using (FileLock.Acquire(Path.Combine(FarmStore.Root, "farm.lock")))
            {
                SPFarm existing = FarmStore.All().OfType<SPFarm>().FirstOrDefault();
                if ((object)existing != null)
                {
                    return existing;
                }
                SPFarm farm = new SPFarm();
                farm.Name = "SharePoint_Config";
                farm.Update();
                new SPServer(Environment.MachineName, farm, SPServerRole.SingleServer).Update();
                SPWebService content = new SPWebService(string.Empty, farm);
                content.Update();
                SPWebService admin = new SPWebService(SPWebService.AdministrationServiceName, farm);
                admin.Update();
                new SPTimerService(farm).Update();
                SPServiceApplicationProxyGroup group = new SPServiceApplicationProxyGroup(string.Empty, farm);
                group.Update();
                CreateWebApplication(new SPWebApplication(), "SharePoint - 80", Setting("SHAREPOINT_WEBAPP_URL", "http://localhost:8080/"), content, group, "STS#0");
                CreateWebApplication(new SPAdministrationWebApplication(), "SharePoint Central Administration v4", Setting("SHAREPOINT_CA_URL", "http://localhost:8081/"), admin, group, "CENTRALADMIN#0");
                return farm;
            }
        }

        internal static string Setting(string name, string fallback)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        private static void CreateWebApplication(SPWebApplication app, string name, string url, SPWebService service, SPServiceApplicationProxyGroup group, string template)
        {
            app.Name = name;
            app.m_parentId = service.Id;
            app.m_url = new Uri(url).GetLeftPart(UriPartial.Authority) + "/";
            app.m_proxyGroupId = group.Id;
            app.m_prefixes.Add(new SPPrefix(string.Empty, SPPrefixType.ExplicitInclusion));
            app.m_prefixes.Add(new SPPrefix("sites", SPPrefixType.WildcardInclusion));
            app.Update();
            app.Sites.Add("/", name, string.Empty, 1033, template, SPUserToken.SystemLogin, "System Account", string.Empty).Dispose();
        }
    }

    /// <summary>A lock file created exclusively, so that processes take turns; a stale one (older than a minute) is broken.</summary>
    internal sealed class FileLock : IDisposable
    {
        private string _path;

        public static FileLock Acquire(string path)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    new FileStream(path, FileMode.CreateNew, FileAccess.Write).Dispose();
                    return new FileLock { _path = path };
                }
                catch (IOException)
                {
                    if (File.Exists(path) && DateTime.UtcNow - File.GetLastWriteTimeUtc(path) > TimeSpan.FromMinutes(1))
                    {
                        File.Delete(path);
                    }
                    else if (i > 1200)
                    {
                        throw;
                    }
                    Thread.Sleep(25);
                }
            }
        }

        public void Dispose()
        {
            File.Delete(_path);
        }
    }
}
