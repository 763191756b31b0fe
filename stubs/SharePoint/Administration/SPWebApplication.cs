// Stands in for SharePoint 2010's web services, web applications (with their managed paths, site
// collections, proxy group and timer jobs), quotas and site administration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>
    /// Models the content and Central Administration web applications, their managed paths, their
    /// site collections and their proxy group, with all of them held in FarmStore or SiteData. Site
    /// collections are matched to a web application by its id, and URLs are resolved to a web
    /// application by its default zone's scheme, host and port.
    /// </summary>
    public enum SPPrefixType
    {
        WildcardInclusion,
        ExplicitInclusion
    }

    [Serializable]
    public sealed class SPPrefix
    {
        internal SPPrefix(string name, SPPrefixType type)
        {
            Name = name;
            PrefixType = type;
        }

        public string Name { get; private set; }
        public SPPrefixType PrefixType { get; private set; }
    }

    public sealed class SPPrefixCollection : IEnumerable<SPPrefix>
    {
        private readonly SPWebApplication _app;

        internal SPPrefixCollection(SPWebApplication app)
        {
            _app = app;
        }

        public IEnumerator<SPPrefix> GetEnumerator()
        {
            return _app.m_prefixes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPQuota
    {
        public long StorageMaximumLevel { get; set; }
        public long StorageWarningLevel { get; set; }
    }

    public class SPWebService : SPService
    {
        internal const string AdministrationServiceName = "WSS_Administration";

        public SPWebService()
        {
        }

        internal SPWebService(string name, SPFarm farm)
            : base(name, farm)
        {
            m_status = SPObjectStatus.Online;
        }

        /// <summary>The web service of the content web applications.</summary>
        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.OfType<SPWebService>().FirstOrDefault(s => s.Name.Length == 0); }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return new SPWebApplicationCollection(Id); }
        }
    }

    /// <summary>Binds a cmdlet parameter from a web application's URL, name or id.</summary>
    [TypeConverter(typeof(SPWebApplicationConverter))]
    public class SPWebApplication : SPPersistedObject
    {
        /// <summary>Scheme, host and port of the default zone, ending in '/'.</summary>
        [Persisted]
        internal string m_url;
        [Persisted]
        internal int m_maximumFileSize = 50;
        [Persisted]
        internal Guid m_proxyGroupId;
        [Persisted]
        internal List<SPPrefix> m_prefixes = new List<SPPrefix>();

        public SPWebApplication()
        {
        }

        /// <summary>The web application (content or Central Administration) that serves the URL.</summary>
        public static SPWebApplication Lookup(Uri requestUri)
        {
            // Central Administration is also reached at this process's SHAREPOINT_CA_URL, wherever the farm was first built.
            Uri ca = new Uri(FarmBuilder.Setting("SHAREPOINT_CA_URL", "http://localhost:8081/"));
            // This stub matches only the default zone's scheme, port and host, treating all local
            // host names as equal, and otherwise falls back to Central Administration by scheme
            // and port; SharePoint resolves URLs through alternate access mappings.
            return FarmStore.All().OfType<SPWebApplication>().FirstOrDefault(a => a.Serves(requestUri))
                ?? (ca.Port == requestUri.Port && ca.Scheme == requestUri.Scheme ? SPAdministrationWebApplication.GetInstanceLocalToFarm(null) : null);
        }

        internal bool Serves(Uri uri)
        {
            Uri own = new Uri(m_url);
            if (!uri.IsAbsoluteUri || own.Port != uri.Port || own.Scheme != uri.Scheme)
            {
                return false;
            }
            return string.Equals(own.Host, uri.Host, StringComparison.OrdinalIgnoreCase) || (IsLocal(own.Host) && IsLocal(uri.Host));
        }

        private static bool IsLocal(string host)
        {
            return host == "localhost" || host == "127.0.0.1" || host == "[::1]" || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
        }

        public override string DisplayName
        {
            get { return Name; }
        }

        public Uri Url
        {
            get { return new Uri(m_url); }
        }

        public int MaximumFileSize
        {
            get { return m_maximumFileSize; }
            set { m_maximumFileSize = value; }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        public SPPrefixCollection Prefixes
        {
            get { return new SPPrefixCollection(this); }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return new SPJobDefinitionCollection(Id); }
        }

        public SPServiceApplicationProxyGroup ServiceApplicationProxyGroup
        {
            get { return FarmStore.Get(m_proxyGroupId) as SPServiceApplicationProxyGroup ?? SPServiceApplicationProxyGroup.Default; }
            set { m_proxyGroupId = (object)value == null ? Guid.Empty : value.Id; }
        }
    }

    public sealed class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication()
        {
        }

        /// <summary>
        /// The farm argument is ignored in this stub, which returns the first administration web
        /// application in the store; SharePoint returns the instance that belongs to the given
        /// farm.
        /// </summary>
        public static SPAdministrationWebApplication GetInstanceLocalToFarm(SPFarm farm)
        {
            return FarmStore.All().OfType<SPAdministrationWebApplication>().FirstOrDefault();
        }
    }

    internal sealed class SPWebApplicationConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            if (text == null)
            {
                return base.ConvertFrom(context, culture, value);
            }
            text = text.Trim();
            Guid id;
            Uri uri;
            SPWebApplication app = null;
            if (Guid.TryParse(text, out id))
            {
                app = FarmStore.Get(id) as SPWebApplication;
            }
            else if (Uri.TryCreate(text, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                app = SPWebApplication.Lookup(uri);
            }
            else
            {
                app = FarmStore.All().OfType<SPWebApplication>().FirstOrDefault(a => string.Equals(a.Name, text, StringComparison.OrdinalIgnoreCase));
            }
            if ((object)app == null)
            {
                throw new ArgumentException("The web application '" + text + "' could not be found.");
            }
            return app;
        }
    }

    public sealed class SPSiteCollection : IEnumerable<SPSite>
    {
        private readonly SPWebApplication _app;

        internal SPSiteCollection(SPWebApplication app)
        {
            _app = app;
        }

        public int Count
        {
            get { return SiteData.All().Count(s => s.WebAppId == _app.Id); }
        }

        /// <summary>The site collection at this server-relative or absolute URL; throws when there is none.</summary>
        public SPSite this[string url]
        {
            get
            {
                string path = SiteData.NormalizePath(url);
                SiteData site = SiteData.All().FirstOrDefault(s => s.WebAppId == _app.Id && string.Equals(s.Url, path, StringComparison.OrdinalIgnoreCase));
                if (site == null)
                {
                    throw new ArgumentException("There is no site collection at " + url + " in " + _app.Name + ".");
                }
                return new SPSite(site.Id);
            }
        }

        /// <summary>Creates a site collection at "/", at an explicit managed path or one level below a wildcard one.</summary>
        public SPSite Add(string siteUrl, string title, string description, uint nLCID, string webTemplate,
            string ownerLogin, string ownerName, string ownerEmail)
        {
            string path = SiteData.NormalizePath(siteUrl);
            string rest = path.Trim('/');
            bool valid = _app.m_prefixes.Any(p => p.PrefixType == SPPrefixType.ExplicitInclusion
                ? string.Equals(p.Name, rest, StringComparison.OrdinalIgnoreCase)
                : rest.StartsWith(p.Name + "/", StringComparison.OrdinalIgnoreCase) && rest.Length > p.Name.Length + 1 && rest.IndexOf('/', p.Name.Length + 1) < 0);
            if (!valid || siteUrl.Contains("//"))
            {
                throw new SPException("The URL '" + siteUrl + "' is not under a managed path of " + _app.Name + ".");
            }
            if (SiteData.All().Any(s => s.WebAppId == _app.Id && string.Equals(s.Url, path, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException("Another site already exists at " + path + ".");
            }
            SiteData data = SiteData.Create(_app.Id, path, title, description, nLCID, webTemplate, ownerLogin, ownerName, ownerEmail);
            return new SPSite(data.Id);
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return SiteData.All().Where(s => s.WebAppId == _app.Id).Select(s => new SPSite(s.Id)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPSiteAdministration : IDisposable
    {
        private readonly SiteData _site;

        public SPSiteAdministration(Guid id)
        {
            _site = SiteData.Load(id);
        }

        public string OwnerLoginName
        {
            get { return _site.OwnerLogin; }
        }

        public string OwnerEmail
        {
            get { return _site.OwnerEmail; }
        }

        public void Dispose()
        {
        }
    }
}
