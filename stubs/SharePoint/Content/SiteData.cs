// Stands in for SharePoint 2010's content database. A site collection is the folder
// <farm folder>/content/<site id>/ : site.xml holds the site (URL, owner, quota, the root web's
// properties, default rights, lists and their fields); each list's root folder is a real folder
// beside it holding the library's files and subfolders, and each folder's ".sp" subfolder holds one
// <file name>.xml per file (unique id, times, version, field values, per-item rights).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal sealed class FieldData
    {
        public string Name;
        public SPFieldType Type;
        public bool Required;
        public bool Indexed;
    }

    internal sealed class ListData
    {
        public Guid Id;
        public string Title;
        public string Description;
        public string Root;
        public SPListTemplateType Template;
        public List<FieldData> Fields = new List<FieldData>();
    }

    internal sealed class SiteData
    {
        private static readonly object _lock = new object();
        private static readonly Dictionary<Guid, KeyValuePair<long, SiteData>> _cache = new Dictionary<Guid, KeyValuePair<long, SiteData>>();

        public Guid Id;
        public Guid WebAppId;
        public Guid WebId;
        public string Url;
        public string Title;
        public string Description;
        public string Template;
        public uint Lcid;
        public string OwnerLogin;
        public string OwnerName;
        public string OwnerEmail;
        public long QuotaMax;
        public long QuotaWarning;
        public bool NoCrawl;
        public Hashtable AllProperties = new Hashtable();
        public Dictionary<string, string> WebProperties = new Dictionary<string, string>();
        public Dictionary<string, SPBasePermissions> Rights = new Dictionary<string, SPBasePermissions>(StringComparer.OrdinalIgnoreCase);
        public List<ListData> Lists = new List<ListData>();

        public static string ContentRoot
        {
            get { return Path.Combine(FarmStore.Root, "content"); }
        }

        public string Dir
        {
            get { return Path.Combine(ContentRoot, Id.ToString()); }
        }

        private static string FileOf(Guid id)
        {
            return Path.Combine(ContentRoot, id.ToString(), "site.xml");
        }

        /// <summary>Server-relative path of a URL: leading '/', no trailing '/' (except "/").</summary>
        public static string NormalizePath(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http", StringComparison.Ordinal))
            {
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            }
            return "/" + (url ?? string.Empty).Trim('/');
        }

        public static List<SiteData> All()
        {
            List<SiteData> result = new List<SiteData>();
            if (Directory.Exists(ContentRoot))
            {
                foreach (string dir in Directory.GetDirectories(ContentRoot))
                {
                    Guid id;
                    SiteData site;
                    if (Guid.TryParse(Path.GetFileName(dir), out id) && (site = Load(id)) != null)
                    {
                        result.Add(site);
                    }
                }
            }
            return result;
        }

        /// <summary>The site as last saved (a shared snapshot: change it only through Modify).</summary>
        public static SiteData Load(Guid id)
        {
            string path = FileOf(id);
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                return null;
            }
            long stamp = info.LastWriteTimeUtc.Ticks ^ (info.Length << 40);
            lock (_lock)
            {
                KeyValuePair<long, SiteData> entry;
                if (_cache.TryGetValue(id, out entry) && entry.Key == stamp)
                {
                    return entry.Value;
                }
                SiteData site = Parse(XElement.Load(path));
                _cache[id] = new KeyValuePair<long, SiteData>(stamp, site);
                return site;
            }
        }

        /// <summary>Reads the latest site.xml, applies the change and saves it, one process at a time.</summary>
        public static SiteData Modify(Guid id, Action<SiteData> change)
        {
            string path = FileOf(id);
            using (FileLock.Acquire(path + ".lock"))
            {
                if (!File.Exists(path))
                {
                    throw new FileNotFoundException("The site with the id " + id + " could not be found.");
                }
                SiteData site = Parse(XElement.Load(path));
                change(site);
                FarmStore.WriteAtomic(path, site.ToXml().ToString());
                return site;
            }
        }

        public static SiteData Create(Guid webAppId, string url, string title, string description, uint lcid, string template,
            string ownerLogin, string ownerName, string ownerEmail)
        {
            SiteData site = new SiteData
            {
                Id = Guid.NewGuid(),
                WebAppId = webAppId,
                WebId = Guid.NewGuid(),
                Url = url,
                Title = title ?? string.Empty,
                Description = description ?? string.Empty,
                Template = template ?? string.Empty,
                Lcid = lcid,
                OwnerLogin = ownerLogin ?? string.Empty,
                OwnerName = ownerName ?? string.Empty,
                OwnerEmail = ownerEmail ?? string.Empty
            };
            // Any non-empty login gets full rights through the "*" entry (see SPSite.RightsOn),
            // whereas a new SharePoint site collection gives full control only to its owners and
            // administrators.
            site.Rights["*"] = SPBasePermissions.FullMask;
            // For STS#0 this stub makes only a Shared Documents library; a SharePoint team site
            // also gets other lists, such as Announcements, Calendar and Tasks.
            if (string.Equals(template, "STS#0", StringComparison.OrdinalIgnoreCase))
            {
                site.AddList("Shared Documents", string.Empty, SPListTemplateType.DocumentLibrary);
            }
            Directory.CreateDirectory(site.Dir);
            FarmStore.WriteAtomic(FileOf(site.Id), site.ToXml().ToString());
            return site;
        }

        public ListData AddList(string title, string description, SPListTemplateType template)
        {
            if (FindList(title) != null)
            {
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            }
            StringBuilder root = new StringBuilder();
            foreach (char c in title)
            {
                root.Append("\\/:*?\"<>|#%{}~&".IndexOf(c) >= 0 ? '_' : c);
            }
            ListData list = new ListData { Id = Guid.NewGuid(), Title = title, Description = description ?? string.Empty, Root = root.ToString(), Template = template };
            Lists.Add(list);
            Directory.CreateDirectory(Path.Combine(Dir, ContentNames.Escape(list.Root)));
            return list;
        }

        public ListData FindList(string titleOrRoot)
        {
            return Lists.FirstOrDefault(l => string.Equals(l.Title, titleOrRoot, StringComparison.OrdinalIgnoreCase))
                ?? Lists.FirstOrDefault(l => string.Equals(l.Root, titleOrRoot, StringComparison.OrdinalIgnoreCase));
        }

        public ListData FindList(Guid id)
        {
            return Lists.FirstOrDefault(l => l.Id == id);
        }

        public long StorageUsed()
        {
            long total = 0;
            foreach (ListData list in Lists)
            {
                string dir = Path.Combine(Dir, ContentNames.Escape(list.Root));
                if (Directory.Exists(dir))
                {
                    total += Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                        .Where(f => Path.GetFileName(Path.GetDirectoryName(f)) != ContentNames.MetaFolder)
                        .Sum(f => new FileInfo(f).Length);
                }
            }
            return total;
        }

        private static SiteData Parse(XElement x)
        {
            SiteData s = new SiteData
            {
                Id = new Guid((string)x.Attribute("Id")),
                WebAppId = new Guid((string)x.Attribute("WebApplication")),
                WebId = new Guid((string)x.Attribute("WebId")),
                Url = (string)x.Attribute("Url"),
                Title = (string)x.Attribute("Title"),
                Description = (string)x.Attribute("Description"),
                Template = (string)x.Attribute("Template"),
                Lcid = (uint)x.Attribute("Lcid"),
                OwnerLogin = (string)x.Attribute("Owner"),
                OwnerName = (string)x.Attribute("OwnerName"),
                OwnerEmail = (string)x.Attribute("OwnerEmail"),
                QuotaMax = (long)x.Attribute("QuotaMax"),
                QuotaWarning = (long)x.Attribute("QuotaWarning"),
                NoCrawl = (bool)x.Attribute("NoCrawl")
            };
            foreach (XElement p in x.Elements("AllProperty"))
            {
                s.AllProperties[(string)p.Attribute("Key")] = ValueCodec.Read(p);
            }
            foreach (XElement p in x.Elements("WebProperty"))
            {
                s.WebProperties[(string)p.Attribute("Key")] = p.Value;
            }
            foreach (XElement r in x.Elements("Rights"))
            {
                s.Rights[(string)r.Attribute("Login")] = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), r.Value);
            }
            foreach (XElement l in x.Elements("List"))
            {
                ListData list = new ListData
                {
                    Id = new Guid((string)l.Attribute("Id")),
                    Title = (string)l.Attribute("Title"),
                    Description = (string)l.Attribute("Description"),
                    Root = (string)l.Attribute("Root"),
                    Template = (SPListTemplateType)Enum.Parse(typeof(SPListTemplateType), (string)l.Attribute("Template"))
                };
                foreach (XElement f in l.Elements("Field"))
                {
                    list.Fields.Add(new FieldData
                    {
                        Name = (string)f.Attribute("Name"),
                        Type = (SPFieldType)Enum.Parse(typeof(SPFieldType), (string)f.Attribute("Type")),
                        Required = (bool)f.Attribute("Required"),
                        Indexed = (bool)f.Attribute("Indexed")
                    });
                }
                s.Lists.Add(list);
            }
            return s;
        }

        private XElement ToXml()
        {
            XElement x = new XElement("Site",
                new XAttribute("Id", Id), new XAttribute("WebApplication", WebAppId), new XAttribute("WebId", WebId),
                new XAttribute("Url", Url), new XAttribute("Title", Title), new XAttribute("Description", Description),
                new XAttribute("Template", Template), new XAttribute("Lcid", Lcid),
                new XAttribute("Owner", OwnerLogin), new XAttribute("OwnerName", OwnerName), new XAttribute("OwnerEmail", OwnerEmail),
                new XAttribute("QuotaMax", QuotaMax), new XAttribute("QuotaWarning", QuotaWarning), new XAttribute("NoCrawl", NoCrawl));
            foreach (DictionaryEntry p in AllProperties)
            {
                XElement e = new XElement("AllProperty", new XAttribute("Key", Convert.ToString(p.Key, CultureInfo.InvariantCulture)));
                ValueCodec.Write(e, p.Value);
                x.Add(e);
            }
            foreach (KeyValuePair<string, string> p in WebProperties)
            {
                x.Add(new XElement("WebProperty", new XAttribute("Key", p.Key), p.Value ?? string.Empty));
            }
            foreach (KeyValuePair<string, SPBasePermissions> r in Rights)
            {
                x.Add(new XElement("Rights", new XAttribute("Login", r.Key), r.Value.ToString()));
            }
            foreach (ListData l in Lists)
            {
                x.Add(new XElement("List",
                    new XAttribute("Id", l.Id), new XAttribute("Title", l.Title), new XAttribute("Description", l.Description),
                    new XAttribute("Root", l.Root), new XAttribute("Template", l.Template),
                    l.Fields.Select(f => new XElement("Field", new XAttribute("Name", f.Name), new XAttribute("Type", f.Type),
                        new XAttribute("Required", f.Required), new XAttribute("Indexed", f.Indexed)))));
            }
            return x;
        }
    }

    /// <summary>Metadata of one file (its list item), kept in &lt;folder&gt;/.sp/&lt;name&gt;.xml.</summary>
    internal sealed class FileData
    {
        public Guid Id;
        public DateTime Created;
        public DateTime Modified;
        public int Version;
        public string Author;
        public Hashtable Properties = new Hashtable();
        public Dictionary<string, SPBasePermissions> Rights = new Dictionary<string, SPBasePermissions>(StringComparer.OrdinalIgnoreCase);

        public static FileData Load(string metaPath)
        {
            if (!File.Exists(metaPath))
            {
                return null;
            }
            XElement x;
            try
            {
                x = XElement.Load(metaPath);
            }
            catch (IOException)
            {
                return null;
            }
            FileData f = new FileData
            {
                Id = new Guid((string)x.Attribute("Id")),
                Created = DateTime.Parse((string)x.Attribute("Created"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Modified = DateTime.Parse((string)x.Attribute("Modified"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                Version = (int)x.Attribute("Version"),
                Author = (string)x.Attribute("Author")
            };
            foreach (XElement p in x.Elements("Property"))
            {
                f.Properties[(string)p.Attribute("Key")] = ValueCodec.Read(p);
            }
            foreach (XElement r in x.Elements("Rights"))
            {
                f.Rights[(string)r.Attribute("Login")] = (SPBasePermissions)Enum.Parse(typeof(SPBasePermissions), r.Value);
            }
            return f;
        }

        /// <summary>Gives a file that has no metadata yet a new unique id (the first process to do so wins).</summary>
        public static FileData CreateFor(string filePath, string metaPath)
        {
            DateTime time = File.GetLastWriteTimeUtc(filePath);
            FileData f = new FileData { Id = Guid.NewGuid(), Created = time, Modified = time, Version = 1, Author = string.Empty };
            string tmp = metaPath + "." + Guid.NewGuid().ToString("N") + ".sp-tmp";
            Directory.CreateDirectory(Path.GetDirectoryName(metaPath));
            File.WriteAllText(tmp, f.ToText());
            try
            {
                File.Move(tmp, metaPath);
                return f;
            }
            catch (IOException)
            {
                File.Delete(tmp);
                return Load(metaPath);
            }
        }

        public void Save(string metaPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(metaPath));
            FarmStore.WriteAtomic(metaPath, ToText());
        }

        private string ToText()
        {
            XElement x = new XElement("File",
                new XAttribute("Id", Id), new XAttribute("Created", Created.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("Modified", Modified.ToString("o", CultureInfo.InvariantCulture)),
                new XAttribute("Version", Version), new XAttribute("Author", Author ?? string.Empty));
            foreach (DictionaryEntry p in Properties)
            {
                XElement e = new XElement("Property", new XAttribute("Key", Convert.ToString(p.Key, CultureInfo.InvariantCulture)));
                ValueCodec.Write(e, p.Value);
                x.Add(e);
            }
            foreach (KeyValuePair<string, SPBasePermissions> r in Rights)
            {
                x.Add(new XElement("Rights", new XAttribute("Login", r.Key), r.Value.ToString()));
            }
            return x.ToString();
        }
    }

    /// <summary>File and folder names on disk: '%', '/', '\', control characters and a leading '.' are %-escaped.</summary>
    internal static class ContentNames
    {
        public const string MetaFolder = ".sp";

        public static string Escape(string name)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '%' || c == '/' || c == '\\' || c < ' ' || (i == 0 && c == '.'))
                {
                    sb.AppendFormat(CultureInfo.InvariantCulture, "%{0:X2}", (int)c);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string Unescape(string diskName)
        {
            return Uri.UnescapeDataString(diskName);
        }

        public static string MetaPath(string folderDir, string name)
        {
            return Path.Combine(folderDir, MetaFolder, Escape(name) + ".xml");
        }
    }
}
