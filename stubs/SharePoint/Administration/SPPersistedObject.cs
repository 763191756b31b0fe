// Stands in for SharePoint 2010's configuration database: every SPPersistedObject (farm, servers,
// services, instances, applications, proxies, web applications, jobs) is one XML file
// <farm folder>/config/<Id>.xml holding its type, parent, name, [Persisted] fields and Properties.
// Objects are cached per process and re-read when their file changes, so a cmdlet run, a web
// request and a timer job in different processes see the same farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Marks a field that Update() saves and loading restores.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public class SPPersistedObject
    {
        internal Guid m_id = Guid.NewGuid();
        internal Guid m_parentId;
        internal string m_name = string.Empty;
        internal Hashtable m_properties = new Hashtable();
        [Persisted]
        internal SPObjectStatus m_status = SPObjectStatus.Online;

        protected SPPersistedObject()
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            m_name = name ?? string.Empty;
            m_parentId = (object)parent == null ? Guid.Empty : parent.Id;
        }

        public Guid Id
        {
            get { return m_id; }
        }

        public string Name
        {
            get { return m_name; }
            set { m_name = value ?? string.Empty; }
        }

        public virtual string DisplayName
        {
            get { return m_name; }
        }

        public SPPersistedObject Parent
        {
            get { return FarmStore.Get(m_parentId); }
        }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public Hashtable Properties
        {
            get { return m_properties; }
        }

        public virtual SPObjectStatus Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        public virtual void Update()
        {
            // A save overwrites the stored file whatever another process saved in between, unlike
            // SharePoint, which throws SPUpdatedConcurrencyException when the object changed since
            // it was loaded.
            FarmStore.Save(this);
        }

        public virtual void Update(bool ensure)
        {
            // The ensure argument is ignored, and this does the same as Update().
            Update();
        }

        /// <summary>Removes the object and everything below it from the farm.</summary>
        public virtual void Delete()
        {
            FarmStore.Delete(this);
        }

        public virtual void Provision()
        {
            Status = SPObjectStatus.Online;
            Update();
        }

        public virtual void Unprovision()
        {
            Status = SPObjectStatus.Disabled;
            Update();
        }

        public override bool Equals(object obj)
        {
            SPPersistedObject other = obj as SPPersistedObject;
            return (object)other != null && other.m_id == m_id;
        }

        public override int GetHashCode()
        {
            return m_id.GetHashCode();
        }

        public static bool operator ==(SPPersistedObject a, SPPersistedObject b)
        {
            if ((object)a == null || (object)b == null)
            {
                return (object)a == (object)b;
            }
            return a.m_id == b.m_id;
        }

        public static bool operator !=(SPPersistedObject a, SPPersistedObject b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return GetType().Name + " Name=" + m_name;
        }
    }

    /// <summary>The configuration folder and the per-process cache of loaded objects.</summary>
    internal static class FarmStore
    {
        private sealed class Entry
        {
            public SPPersistedObject Object;
            public long Stamp;
            public Guid ParentId;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<Guid, Entry> _cache = new Dictionary<Guid, Entry>();

        static FarmStore()
        {
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) => TypeResolver.FindAssembly(new AssemblyName(e.Name).Name);
        }

        /// <summary>SHAREPOINT_FARM, else &lt;temp&gt;/sharepoint-farm.</summary>
        public static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.Combine(Path.GetTempPath(), "sharepoint-farm");
                }
                return Path.GetFullPath(root);
            }
        }

        public static string ConfigDir
        {
            get { return Path.Combine(Root, "config"); }
        }

        private static string PathOf(Guid id)
        {
            return Path.Combine(ConfigDir, id.ToString() + ".xml");
        }

        private static long StampOf(string path)
        {
            FileInfo info = new FileInfo(path);
            return info.Exists ? info.LastWriteTimeUtc.Ticks ^ (info.Length << 40) : 0;
        }

        public static SPPersistedObject Get(Guid id)
        {
            if (id == Guid.Empty)
            {
                return null;
            }
            lock (_lock)
            {
                Entry entry = Load(PathOf(id), id);
                return entry == null ? null : entry.Object;
            }
        }

        /// <summary>Every object of the farm whose type can be loaded here.</summary>
        public static List<SPPersistedObject> All()
        {
            List<SPPersistedObject> result = new List<SPPersistedObject>();
            if (!Directory.Exists(ConfigDir))
            {
                return result;
            }
            lock (_lock)
            {
                foreach (string path in Directory.GetFiles(ConfigDir, "*.xml"))
                {
                    Guid id;
                    if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out id))
                    {
                        continue;
                    }
                    Entry entry = Load(path, id);
                    if (entry != null)
                    {
                        result.Add(entry.Object);
                    }
                }
            }
            return result;
        }

        public static List<SPPersistedObject> Children(Guid parentId)
        {
            return All().Where(o => o.m_parentId == parentId).ToList();
        }

        private static Entry Load(string path, Guid id)
        {
            long stamp = StampOf(path);
            Entry entry;
            if (stamp == 0)
            {
                _cache.Remove(id);
                return null;
            }
            if (_cache.TryGetValue(id, out entry) && entry.Stamp == stamp)
            {
                return entry;
            }
            XElement root;
            try
            {
                root = XElement.Load(path);
            }
            catch (IOException)
            {
                return entry;
            }
            catch (System.Xml.XmlException)
            {
                return entry;
            }
            Type type = TypeResolver.Resolve((string)root.Attribute("Type"));
            if (type == null)
            {
                return null;
            }
            SPPersistedObject obj = (SPPersistedObject)Activator.CreateInstance(type, true);
            obj.m_id = id;
            obj.m_parentId = new Guid((string)root.Attribute("Parent"));
            obj.m_name = (string)root.Attribute("Name") ?? string.Empty;
            Dictionary<string, FieldInfo> fields = PersistedFields(type).ToDictionary(f => f.DeclaringType.FullName + "." + f.Name);
            foreach (XElement f in root.Elements("Field"))
            {
                FieldInfo field;
                if (fields.TryGetValue((string)f.Attribute("Name"), out field))
                {
                    field.SetValue(obj, ValueCodec.Read(f));
                }
            }
            obj.m_properties = new Hashtable();
            foreach (XElement p in root.Elements("Property"))
            {
                obj.m_properties[(string)p.Attribute("Key")] = ValueCodec.Read(p);
            }
            entry = new Entry { Object = obj, Stamp = stamp, ParentId = obj.m_parentId };
            _cache[id] = entry;
            return entry;
        }

        private static IEnumerable<FieldInfo> PersistedFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(PersistedAttribute), false))
                    {
                        yield return f;
                    }
                }
            }
        }

        public static void Save(SPPersistedObject obj)
        {
            XElement root = new XElement("Object",
                new XAttribute("Type", obj.GetType().FullName + ", " + obj.GetType().Assembly.GetName().Name),
                new XAttribute("Parent", obj.m_parentId.ToString()),
                new XAttribute("Name", obj.m_name ?? string.Empty));
            foreach (FieldInfo f in PersistedFields(obj.GetType()))
            {
                XElement e = new XElement("Field", new XAttribute("Name", f.DeclaringType.FullName + "." + f.Name));
                ValueCodec.Write(e, f.GetValue(obj));
                root.Add(e);
            }
            foreach (DictionaryEntry p in obj.m_properties)
            {
                XElement e = new XElement("Property", new XAttribute("Key", Convert.ToString(p.Key, CultureInfo.InvariantCulture)));
                ValueCodec.Write(e, p.Value);
                root.Add(e);
            }
            lock (_lock)
            {
                Directory.CreateDirectory(ConfigDir);
                string path = PathOf(obj.m_id);
                WriteAtomic(path, root.ToString());
                _cache[obj.m_id] = new Entry { Object = obj, Stamp = StampOf(path), ParentId = obj.m_parentId };
            }
        }

        public static void Delete(SPPersistedObject obj)
        {
            foreach (SPPersistedObject child in Children(obj.m_id))
            {
                child.Delete();
            }
            lock (_lock)
            {
                File.Delete(PathOf(obj.m_id));
                _cache.Remove(obj.m_id);
            }
        }

        /// <summary>Writes through a temporary file so readers in other processes never see half a file.</summary>
        public static void WriteAtomic(string path, string text)
        {
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".sp-tmp";
            File.WriteAllText(tmp, text);
            if (File.Exists(path))
            {
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }

    /// <summary>Writes a value as invariant text with its type, or as a binary-serialized blob.</summary>
    internal static class ValueCodec
    {
        public static void Write(XElement e, object value)
        {
            if (value == null)
            {
                e.SetAttributeValue("Null", "true");
                return;
            }
            Type t = value.GetType();
            string text = null;
            if (value is DateTime)
            {
                text = ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            else if (value is Uri)
            {
                text = ((Uri)value).OriginalString;
            }
            else if (value is Guid || value is TimeSpan || value is Version || t.IsEnum)
            {
                text = value.ToString();
            }
            else if (value is float || value is double)
            {
                text = ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
            }
            else if (value is string || t.IsPrimitive || value is decimal)
            {
                text = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            if (text != null)
            {
                e.SetAttributeValue("Type", t.Assembly == typeof(object).Assembly ? t.FullName : t.FullName + ", " + t.Assembly.GetName().Name);
                e.Value = text;
                return;
            }
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, value);
                e.SetAttributeValue("Type", "binary");
                e.Value = Convert.ToBase64String(ms.ToArray());
            }
        }

        public static object Read(XElement e)
        {
            if ((string)e.Attribute("Null") == "true")
            {
                return null;
            }
            string typeName = (string)e.Attribute("Type");
            string text = e.Value;
            if (typeName == "binary")
            {
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(text)))
                {
                    return new BinaryFormatter().Deserialize(ms);
                }
            }
            Type t = TypeResolver.Resolve(typeName);
            if (t == null)
            {
                return text;
            }
            if (t == typeof(DateTime))
            {
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            if (t == typeof(Guid))
            {
                return new Guid(text);
            }
            if (t == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            if (t == typeof(Uri))
            {
                return new Uri(text, UriKind.RelativeOrAbsolute);
            }
            if (t == typeof(Version))
            {
                return new Version(text);
            }
            if (t.IsEnum)
            {
                return Enum.Parse(t, text);
            }
            return Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Finds types and assemblies by name: loaded ones first, then the hive's BIN folder.</summary>
    internal static class TypeResolver
    {
        public static Type Resolve(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            Type t = Type.GetType(name, false);
            if (t != null)
            {
                return t;
            }
            int comma = name.IndexOf(',');
            if (comma < 0)
            {
                return null;
            }
            Assembly asm = FindAssembly(name.Substring(comma + 1).Split(',')[0].Trim());
            return asm == null ? null : asm.GetType(name.Substring(0, comma).Trim(), false);
        }

        public static Assembly FindAssembly(string simpleName)
        {
            foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(a.GetName().Name, simpleName, StringComparison.OrdinalIgnoreCase))
                {
                    return a;
                }
            }
            string hive = Microsoft.SharePoint.Utilities.SPUtility.HiveRoot;
            string dll = hive == null ? null : Path.Combine(hive, "BIN", simpleName + ".dll");
            return dll != null && File.Exists(dll) ? Assembly.LoadFrom(dll) : null;
        }
    }
}
