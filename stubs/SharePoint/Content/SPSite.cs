// Stands in for SharePoint 2010's site collections and webs. A site collection has one (root) web;
// both are opened as a user (the token given, else the ambient user: see SPUserToken.Ambient).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly SiteData m_data;
        private readonly SPUserToken m_token;
        private readonly SPUrlZone m_zone;
        private SPWeb m_rootWeb;

        public SPSite(Guid id)
            : this(id, SPUrlZone.Default, null)
        {
        }

        public SPSite(Guid id, SPUserToken userToken)
            : this(id, SPUrlZone.Default, userToken)
        {
        }

        public SPSite(Guid id, SPUrlZone zone)
            : this(id, zone, null)
        {
        }

        public SPSite(Guid id, SPUrlZone zone, SPUserToken userToken)
        {
            m_data = SiteData.Load(id);
            if (m_data == null)
            {
                throw new FileNotFoundException("The site with the id " + id + " could not be found.");
            }
            m_zone = zone;
            m_token = userToken ?? SPUserToken.Ambient();
        }

        /// <summary>The site collection that holds the absolute URL.</summary>
        public SPSite(string requestUrl)
            : this(Find(new Uri(requestUrl)))
        {
        }

        internal static Guid Find(Uri url)
        {
            SPWebApplication app = SPWebApplication.Lookup(url);
            SiteData site = app == null ? null : Locate(app.Id, url.AbsolutePath);
            if (site == null)
            {
                throw new FileNotFoundException("There is no site collection at " + url + ".");
            }
            return site.Id;
        }

        /// <summary>The site collection of the web application with the longest URL that starts the path.</summary>
        internal static SiteData Locate(Guid webAppId, string path)
        {
            path = SiteData.NormalizePath(Uri.UnescapeDataString(path)).TrimEnd('/') + "/";
            return SiteData.All().Where(s => s.WebAppId == webAppId
                    && path.StartsWith(s.Url.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(s => s.Url.Length).FirstOrDefault();
        }

        public Guid ID
        {
            get { return m_data.Id; }
        }

        public string ServerRelativeUrl
        {
            get { return m_data.Url; }
        }

        public string Url
        {
            get
            {
                SPWebApplication app = WebApplication;
                string root = (object)app == null ? "http://localhost" : app.m_url.TrimEnd('/');
                return m_data.Url == "/" ? root : root + m_data.Url;
            }
        }

        public SPUrlZone Zone
        {
            get { return m_zone; }
        }

        public SPUserToken UserToken
        {
            get { return m_token; }
        }

        public SPUser SystemAccount
        {
            get { return new SPUser(SPUserToken.SystemLogin, "System Account"); }
        }

        public SPWebApplication WebApplication
        {
            get { return FarmStore.Get(m_data.WebAppId) as SPWebApplication; }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb RootWeb
        {
            get { return m_rootWeb ?? (m_rootWeb = new SPWeb(this)); }
        }

        /// <summary>The quota as saved now; setting it saves it at once. Zero means no limit.</summary>
        public SPQuota Quota
        {
            get
            {
                SiteData data = SiteData.Load(ID);
                return new SPQuota { StorageMaximumLevel = data.QuotaMax, StorageWarningLevel = data.QuotaWarning };
            }
            set
            {
                SiteData.Modify(ID, s =>
                {
                    s.QuotaMax = value == null ? 0 : value.StorageMaximumLevel;
                    s.QuotaWarning = value == null ? 0 : value.StorageWarningLevel;
                });
            }
        }

        /// <summary>
        /// Only Storage is kept here; SharePoint's UsageInfo also has fields such as Bandwidth,
        /// Hits and Visits.
        /// </summary>
        public struct UsageInfo
        {
            /// <summary>Bytes of all files in the site collection's libraries.</summary>
            public long Storage;
        }

        public UsageInfo Usage
        {
            get { return new UsageInfo { Storage = SiteData.Load(ID).StorageUsed() }; }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        /// <summary>The site collection keeps one web, so any URL inside it opens the root web.</summary>
        public SPWeb OpenWeb(string strUrl)
        {
            return new SPWeb(this);
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            if (gWebId != m_data.WebId)
            {
                throw new FileNotFoundException("There is no web with the id " + gWebId + " in " + Url + ".");
            }
            return new SPWeb(this);
        }

        internal string LoginName
        {
            get { return m_token == null ? string.Empty : m_token.LoginName; }
        }

        /// <summary>Rights of this site's user on an item: the item's own entry, else the site's (login, then "*").</summary>
        internal SPBasePermissions RightsOn(FileData item)
        {
            string login = LoginName;
            if (string.Equals(login, SPUserToken.SystemLogin, StringComparison.OrdinalIgnoreCase))
            {
                return SPBasePermissions.FullMask;
            }
            Dictionary<string, SPBasePermissions> rights = item != null && item.Rights.Count > 0 ? item.Rights : SiteData.Load(ID).Rights;
            SPBasePermissions mask;
            if (rights.TryGetValue(login, out mask) || (login.Length > 0 && rights.TryGetValue("*", out mask)))
            {
                return mask;
            }
            return SPBasePermissions.EmptyMask;
        }

        /// <summary>
        /// Empty in this stub; SharePoint's SPSite.Dispose frees the unmanaged resources the site
        /// collection holds.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>How the shell shows a site written to the pipeline.</summary>
        public override string ToString()
        {
            return GetType().Name + " Url=" + Url;
        }
    }

    public class SPWeb : IDisposable
    {
        private readonly SPSite m_site;
        private readonly Hashtable m_allProperties;
        private readonly Hashtable m_loadedProperties;
        private readonly SPPropertyBag m_properties;
        private bool m_noCrawl;

        internal SPWeb(SPSite site)
        {
            m_site = site;
            SiteData data = SiteData.Load(site.ID);
            m_allProperties = new Hashtable(data.AllProperties);
            m_loadedProperties = new Hashtable(data.AllProperties);
            m_properties = new SPPropertyBag(this);
            foreach (KeyValuePair<string, string> p in data.WebProperties)
            {
                m_properties[p.Key] = p.Value;
            }
            m_noCrawl = data.NoCrawl;
        }

        public Guid ID
        {
            get { return m_site.m_data.WebId; }
        }

        public string Url
        {
            get { return m_site.Url; }
        }

        public string ServerRelativeUrl
        {
            get { return m_site.ServerRelativeUrl; }
        }

        public SPSite Site
        {
            get { return m_site; }
        }

        /// <summary>The user the web was opened as; null when anonymous.</summary>
        public SPUser CurrentUser
        {
            get
            {
                string login = m_site.LoginName;
                return login.Length == 0 ? null : new SPUser(login, login);
            }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public Hashtable AllProperties
        {
            get { return m_allProperties; }
        }

        public SPPropertyBag Properties
        {
            get { return m_properties; }
        }

        public bool NoCrawl
        {
            get { return m_noCrawl; }
            set { m_noCrawl = value; }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        /// <summary>The file with this unique id in any list of the web; null when there is none.</summary>
        public SPFile GetFile(Guid uniqueId)
        {
            foreach (ListData list in SiteData.Load(m_site.ID).Lists)
            {
                SPFile file = new SPFolder(this, list, new string[0]).FindFile(uniqueId);
                if (file != null)
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>The file at a web-relative, server-relative or absolute URL (it may not exist).</summary>
        public SPFile GetFile(string strUrl)
        {
            string[] parts = SplitUrl(strUrl);
            SPFolder folder = GetFolder(string.Join("/", parts.Take(parts.Length - 1).ToArray()));
            return new SPFile(folder, parts[parts.Length - 1]);
        }

        public SPFolder GetFolder(string strUrl)
        {
            string[] parts = SplitUrl(strUrl);
            ListData list = parts.Length == 0 ? null : SiteData.Load(m_site.ID).FindList(parts[0]);
            // A missing list throws FileNotFoundException here; SharePoint's GetFolder returns a
            // folder object whose Exists is false instead.
            if (list == null)
            {
                throw new FileNotFoundException("There is no list at " + strUrl + " in " + Url + ".");
            }
            return new SPFolder(this, list, parts.Skip(1).ToArray());
        }

        /// <summary>The web-relative segments of a URL.</summary>
        internal string[] SplitUrl(string url)
        {
            string path = url ?? string.Empty;
            if (path.StartsWith("/", StringComparison.Ordinal) || path.Contains("://"))
            {
                path = SiteData.NormalizePath(path);
                string root = ServerRelativeUrl.TrimEnd('/') + "/";
                if (path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    path = path.Substring(root.Length);
                }
            }
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Saves the web's settings and the properties changed since it was opened.</summary>
        public void Update()
        {
            SiteData.Modify(m_site.ID, s =>
            {
                foreach (DictionaryEntry p in m_loadedProperties)
                {
                    if (!m_allProperties.ContainsKey(p.Key))
                    {
                        s.AllProperties.Remove(p.Key);
                    }
                }
                foreach (DictionaryEntry p in m_allProperties)
                {
                    if (!Equals(m_loadedProperties[p.Key], p.Value))
                    {
                        s.AllProperties[p.Key] = p.Value;
                    }
                }
                s.NoCrawl = m_noCrawl;
            });
            m_loadedProperties.Clear();
            foreach (DictionaryEntry p in m_allProperties)
            {
                m_loadedProperties[p.Key] = p.Value;
            }
        }

        internal void SavePropertyBag()
        {
            SiteData.Modify(m_site.ID, s =>
            {
                s.WebProperties.Clear();
                foreach (DictionaryEntry p in m_properties)
                {
                    s.WebProperties[(string)p.Key] = (string)p.Value;
                }
            });
        }

        /// <summary>
        /// Empty in this stub; SharePoint's SPWeb.Dispose frees the unmanaged resources the web
        /// holds.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
