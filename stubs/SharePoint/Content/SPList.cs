// Stands in for SharePoint 2010's lists, fields, folders, files and list items, kept as real
// folders and files in the site collection's folder (see SiteData).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Only some of SharePoint's flags are declared, and those shown keep SharePoint's values; the
    /// two enums below are likewise subsets with the same values.
    /// </summary>
    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ApproveItems = 0x10,
        OpenItems = 0x20,
        ViewVersions = 0x40,
        DeleteVersions = 0x80,
        FullMask = 0x7FFFFFFFFFFFFFFF
    }

    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9
    }

    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb _web;

        internal SPListCollection(SPWeb web)
        {
            _web = web;
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            ListData list = null;
            SiteData.Modify(_web.Site.ID, s => list = s.AddList(title, description, templateType));
            return list.Id;
        }

        public SPList this[Guid uniqueID]
        {
            get { return Wrap(SiteData.Load(_web.Site.ID).FindList(uniqueID), uniqueID.ToString()); }
        }

        public SPList this[string strListName]
        {
            get { return Wrap(SiteData.Load(_web.Site.ID).FindList(strListName), strListName); }
        }

        private SPList Wrap(ListData list, string name)
        {
            if (list == null)
            {
                throw new ArgumentException("List '" + name + "' does not exist at site with URL '" + _web.Url + "'.");
            }
            return new SPList(_web, list);
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return SiteData.Load(_web.Site.ID).Lists.Select(l => new SPList(_web, l)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPList
    {
        internal readonly SPWeb m_web;
        internal readonly ListData m_def;

        internal SPList(SPWeb web, ListData def)
        {
            m_web = web;
            m_def = new ListData
            {
                Id = def.Id, Title = def.Title, Description = def.Description, Root = def.Root, Template = def.Template,
                Fields = def.Fields.Select(f => new FieldData { Name = f.Name, Type = f.Type, Required = f.Required, Indexed = f.Indexed }).ToList()
            };
        }

        public Guid ID
        {
            get { return m_def.Id; }
        }

        public string Title
        {
            get { return m_def.Title; }
        }

        public SPFolder RootFolder
        {
            get { return new SPFolder(m_web, m_def, new string[0]); }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(this); }
        }

        public SPFieldIndexCollection FieldIndexes
        {
            get { return new SPFieldIndexCollection(this); }
        }

        /// <summary>The files of the list that the query's Where clause selects (see Caml).</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(Caml.Run(this, query));
        }

        /// <summary>Saves the list's title and fields.</summary>
        public void Update()
        {
            SiteData.Modify(m_web.Site.ID, s =>
            {
                int i = s.Lists.FindIndex(l => l.Id == m_def.Id);
                if (i < 0)
                {
                    throw new SPException("The list " + m_def.Title + " no longer exists.");
                }
                s.Lists[i] = m_def;
            });
        }
    }

    public sealed class SPFieldCollection
    {
        private readonly SPList _list;

        internal SPFieldCollection(SPList list)
        {
            _list = list;
        }

        /// <summary>Adds a field and saves the list; returns the field's internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            if (_list.m_def.Fields.Any(f => string.Equals(f.Name, strDisplayName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new SPException("A duplicate field name \"" + strDisplayName + "\" was found.");
            }
            _list.m_def.Fields.Add(new FieldData { Name = strDisplayName, Type = type, Required = bRequired });
            _list.Update();
            // The display name is returned unchanged as the internal name; SharePoint derives
            // internal names itself, for instance encoding a space as _x0020_.
            return strDisplayName;
        }

        public SPField this[string strDisplayName]
        {
            get
            {
                FieldData field = _list.m_def.Fields.FirstOrDefault(f => string.Equals(f.Name, strDisplayName, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                {
                    throw new ArgumentException("Field '" + strDisplayName + "' does not exist in list " + _list.Title + ".");
                }
                return new SPField(_list, field);
            }
        }
    }

    public class SPField
    {
        private readonly SPList _list;
        private readonly FieldData _def;

        internal SPField(SPList list, FieldData def)
        {
            _list = list;
            _def = def;
        }

        public string InternalName
        {
            get { return _def.Name; }
        }

        public bool Indexed
        {
            get { return _def.Indexed; }
            set { _def.Indexed = value; }
        }

        public void Update()
        {
            _list.Update();
        }
    }

    public sealed class SPFieldIndexCollection
    {
        private readonly SPList _list;

        internal SPFieldIndexCollection(SPList list)
        {
            _list = list;
        }

        public Guid Add(SPField field)
        {
            FieldData def = _list.m_def.Fields.First(f => f.Name == field.InternalName);
            def.Indexed = true;
            _list.Update();
            // A new Guid on every call that is kept nowhere, whereas SharePoint returns the id of
            // the index it stores.
            return Guid.NewGuid();
        }
    }

    public class SPFolder
    {
        internal readonly SPWeb m_web;
        internal readonly ListData m_list;
        internal readonly string[] m_path;

        internal SPFolder(SPWeb web, ListData list, string[] path)
        {
            m_web = web;
            m_list = list;
            m_path = path;
        }

        internal string Dir
        {
            get
            {
                return Path.Combine(new[] { SiteData.Load(m_web.Site.ID).Dir, ContentNames.Escape(m_list.Root) }
                    .Concat(m_path.Select(ContentNames.Escape)).ToArray());
            }
        }

        public string Name
        {
            get { return m_path.Length == 0 ? m_list.Root : m_path[m_path.Length - 1]; }
        }

        /// <summary>Web-relative URL, e.g. "Shared Documents/sub".</summary>
        public string Url
        {
            get { return string.Join("/", new[] { m_list.Root }.Concat(m_path).ToArray()); }
        }

        public string ServerRelativeUrl
        {
            get { return m_web.ServerRelativeUrl.TrimEnd('/') + "/" + Url; }
        }

        public bool Exists
        {
            get { return Directory.Exists(Dir); }
        }

        public SPFolder ParentFolder
        {
            get { return m_path.Length == 0 ? null : new SPFolder(m_web, m_list, m_path.Take(m_path.Length - 1).ToArray()); }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this); }
        }

        public SPFolderCollection SubFolders
        {
            get { return new SPFolderCollection(this); }
        }

        internal SPFolder Child(string name)
        {
            return new SPFolder(m_web, m_list, m_path.Concat(new[] { name }).ToArray());
        }

        /// <summary>Deletes the folder with its files and subfolders.</summary>
        public void Delete()
        {
            if (m_path.Length == 0)
            {
                throw new SPException("The root folder of a list cannot be deleted.");
            }
            Directory.Delete(Dir, true);
        }

        /// <summary>The files of this folder, and of its subfolders when recursive.</summary>
        internal IEnumerable<SPFile> AllFiles(bool recursive)
        {
            string dir = Dir;
            if (!Directory.Exists(dir))
            {
                yield break;
            }
            foreach (string file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (!file.EndsWith(".sp-tmp", StringComparison.Ordinal))
                {
                    yield return new SPFile(this, ContentNames.Unescape(Path.GetFileName(file)));
                }
            }
            if (recursive)
            {
                foreach (SPFolder sub in SubFolders)
                {
                    foreach (SPFile file in sub.AllFiles(true))
                    {
                        yield return file;
                    }
                }
            }
        }

        internal SPFile FindFile(Guid uniqueId)
        {
            return AllFiles(true).FirstOrDefault(f => f.Meta != null && f.Meta.Id == uniqueId);
        }
    }

    public sealed class SPFolderCollection : IEnumerable<SPFolder>
    {
        private readonly SPFolder _folder;

        internal SPFolderCollection(SPFolder folder)
        {
            _folder = folder;
        }

        /// <summary>The subfolder with this name; throws when there is none.</summary>
        public SPFolder this[string name]
        {
            get
            {
                SPFolder sub = _folder.Child(name);
                if (!sub.Exists)
                {
                    throw new ArgumentException("Folder '" + name + "' does not exist in " + _folder.Url + ".");
                }
                return sub;
            }
        }

        /// <summary>Creates a subfolder (a name, or a URL of a folder in the same list).</summary>
        public SPFolder Add(string strUrl)
        {
            SPFolder folder;
            if (strUrl.IndexOf('/') < 0)
            {
                folder = _folder.Child(strUrl);
            }
            else
            {
                folder = _folder.m_web.GetFolder(strUrl);
            }
            if (!Directory.Exists(Path.GetDirectoryName(folder.Dir)))
            {
                throw new SPException("The parent folder of " + strUrl + " does not exist.");
            }
            Directory.CreateDirectory(folder.Dir);
            return folder;
        }

        public IEnumerator<SPFolder> GetEnumerator()
        {
            string dir = _folder.Dir;
            List<SPFolder> subs = !Directory.Exists(dir) ? new List<SPFolder>() : Directory.GetDirectories(dir)
                .Select(Path.GetFileName).Where(n => n != ContentNames.MetaFolder).OrderBy(n => n, StringComparer.Ordinal)
                .Select(n => _folder.Child(ContentNames.Unescape(n))).ToList();
            return subs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPFolder _folder;

        internal SPFileCollection(SPFolder folder)
        {
            _folder = folder;
        }

        public int Count
        {
            get { return _folder.AllFiles(false).Count(); }
        }

        public SPFile this[string name]
        {
            get
            {
                SPFile file = new SPFile(_folder, name);
                if (!file.Exists)
                {
                    throw new ArgumentException("File '" + name + "' does not exist in " + _folder.Url + ".");
                }
                return file;
            }
        }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            return Add(urlOfFile, file, null, overwrite);
        }

        /// <summary>
        /// Saves the bytes as a file (a name in this folder, or a URL in the web) with the given field
        /// values; refused when it exists and overwrite is false, or when it would pass the site quota.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite)
        {
            SPFile target = urlOfFile.IndexOf('/') < 0 ? new SPFile(_folder, urlOfFile) : _folder.m_web.GetFile(urlOfFile);
            if (!Directory.Exists(target.ParentFolder.Dir))
            {
                throw new SPException("The folder " + target.ParentFolder.Url + " does not exist.");
            }
            bool exists = target.Exists;
            if (exists && !overwrite)
            {
                throw new SPException("A file with the name " + target.Url + " already exists.");
            }
            SiteData site = SiteData.Load(_folder.m_web.Site.ID);
            long growth = file.LongLength - (exists ? target.Length : 0);
            if (site.QuotaMax > 0 && growth > 0 && site.StorageUsed() + growth > site.QuotaMax)
            {
                throw new SPException("Your changes could not be saved because this site collection has exceeded its storage quota limit.");
            }
            FileData meta = (exists ? target.Meta : null) ?? new FileData { Id = Guid.NewGuid(), Created = DateTime.UtcNow };
            meta.Modified = DateTime.UtcNow;
            meta.Version++;
            meta.Author = _folder.m_web.Site.LoginName;
            if (properties != null)
            {
                foreach (DictionaryEntry p in properties)
                {
                    meta.Properties[p.Key] = p.Value;
                }
            }
            string tmp = target.Path + "." + Guid.NewGuid().ToString("N") + ".sp-tmp";
            File.WriteAllBytes(tmp, file);
            if (exists)
            {
                File.Replace(tmp, target.Path, null);
            }
            else
            {
                File.Move(tmp, target.Path);
            }
            meta.Save(target.MetaPath);
            return new SPFile(target.ParentFolder, target.Name);
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            return _folder.AllFiles(false).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFile
    {
        private readonly SPFolder _folder;
        private readonly string _name;
        private FileData _meta;

        internal SPFile(SPFolder folder, string name)
        {
            _folder = folder;
            _name = name;
        }

        internal string Path
        {
            get { return System.IO.Path.Combine(_folder.Dir, ContentNames.Escape(_name)); }
        }

        internal string MetaPath
        {
            get { return ContentNames.MetaPath(_folder.Dir, _name); }
        }

        /// <summary>The file's metadata; a file put into the folder by hand gets it on first use.</summary>
        internal FileData Meta
        {
            get
            {
                if (_meta == null)
                {
                    _meta = FileData.Load(MetaPath);
                    if (_meta == null && Exists)
                    {
                        _meta = FileData.CreateFor(Path, MetaPath);
                    }
                }
                return _meta;
            }
        }

        internal SPWeb Web
        {
            get { return _folder.m_web; }
        }

        public bool Exists
        {
            get { return File.Exists(Path); }
        }

        public string Name
        {
            get { return _name; }
        }

        /// <summary>Web-relative URL, e.g. "Shared Documents/a.pdf".</summary>
        public string Url
        {
            get { return _folder.Url + "/" + _name; }
        }

        public string ServerRelativeUrl
        {
            get { return _folder.ServerRelativeUrl + "/" + _name; }
        }

        public Guid UniqueId
        {
            get { return Meta == null ? Guid.Empty : Meta.Id; }
        }

        public long Length
        {
            get { return new FileInfo(Path).Length; }
        }

        /// <summary>Creation time (UTC).</summary>
        public DateTime TimeCreated
        {
            get { return Meta == null ? File.GetCreationTimeUtc(Path) : Meta.Created; }
        }

        public int UIVersion
        {
            get { return Meta == null ? 1 : Meta.Version; }
        }

        public SPFolder ParentFolder
        {
            get { return _folder; }
        }

        public SPListItem Item
        {
            get { return new SPListItem(this); }
        }

        /// <summary>The file's field values plus vti_etag ("{unique id},version").</summary>
        public Hashtable Properties
        {
            get
            {
                Hashtable result = Meta == null ? new Hashtable() : new Hashtable(Meta.Properties);
                // Only vti_etag is added to the field values; SharePoint's hashtable also holds
                // other vti_ properties, such as vti_timecreated.
                result["vti_etag"] = "\"{" + UniqueId.ToString().ToUpperInvariant() + "}," + UIVersion + "\"";
                return result;
            }
        }

        /// <summary>Rights on this file of the user the web was opened as.</summary>
        public SPBasePermissions EffectiveRawPermissions
        {
            get { return _folder.m_web.Site.RightsOn(Meta); }
        }

        public bool IsIRMed
        {
            // Always false here, so no file counts as IRM-protected.
            get { return false; }
        }

        /// <summary>The bytes; refused without OpenItems rights.</summary>
        public byte[] OpenBinary()
        {
            if ((EffectiveRawPermissions & SPBasePermissions.OpenItems) != SPBasePermissions.OpenItems)
            {
                throw new UnauthorizedAccessException("Access denied: " + ServerRelativeUrl);
            }
            return File.ReadAllBytes(Path);
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(OpenBinary(), false);
        }

        internal void SaveMeta()
        {
            Meta.Save(MetaPath);
        }
    }

    public class SPListItem
    {
        private readonly SPFile _file;

        internal SPListItem(SPFile file)
        {
            _file = file;
        }

        public SPFile File
        {
            get { return _file; }
        }

        public SPWeb Web
        {
            get { return _file.Web; }
        }

        public string Name
        {
            get { return _file.Name; }
        }

        /// <summary>A field value (also FileLeafRef and Created); set values are saved by Update.</summary>
        public object this[string fieldName]
        {
            get
            {
                // Only FileLeafRef and Created are built in; any other name is looked up in the
                // stored properties, and a name that was never set gives null here, where
                // SharePoint throws an ArgumentException for a field that does not exist. Created
                // comes back in UTC, while SharePoint gives list item dates in the web's local
                // time.
                switch (fieldName)
                {
                    case "FileLeafRef":
                        return _file.Name;
                    case "Created":
                        return _file.TimeCreated;
                }
                return _file.Meta == null ? null : _file.Meta.Properties[fieldName];
            }
            set
            {
                _file.Meta.Properties[fieldName] = value;
            }
        }

        public void Update()
        {
            _file.Meta.Modified = DateTime.UtcNow;
            _file.SaveMeta();
        }

        /// <summary>
        /// Stand-in only (SharePoint does this with role assignments): gives the login ("*" = every
        /// signed-in user) these rights on this item. An item with rights of its own stops inheriting
        /// the site's.
        /// </summary>
        public void SetPermissions(string loginName, SPBasePermissions permissions)
        {
            _file.Meta.Rights[loginName] = permissions;
            _file.SaveMeta();
        }
    }

    public sealed class SPListItemCollection : IEnumerable
    {
        private readonly List<SPListItem> _items;

        internal SPListItemCollection(List<SPListItem> items)
        {
            _items = items;
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return _items[index]; }
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public sealed class SPQuery
    {
        public SPQuery()
        {
            ViewAttributes = string.Empty;
            ViewFields = string.Empty;
            Query = string.Empty;
        }

        public SPFolder Folder { get; set; }
        public string ViewAttributes { get; set; }
        public string ViewFields { get; set; }
        public string Query { get; set; }
        public uint RowLimit { get; set; }
        public bool DatesInUtc { get; set; }
    }
}
