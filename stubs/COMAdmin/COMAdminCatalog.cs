// Stand-in for the COM+ catalog (the COMAdmin interop types of comadmin.dll), which Mono lacks.
// The catalog is kept in an XML file named by the COMADMIN_CATALOG environment variable, so that
// separate runs of the setup program see the same applications and components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace COMAdmin
{
    public enum COMAdminActivationOptions
    {
        COMAdminActivationInproc = 0,
        COMAdminActivationLocal = 1
    }

    public interface COMAdminCatalog
    {
        object Connect(string bstrCatalogServerName);
        object GetCollection(string bstrCollName);
        void InstallComponent(string bstrApplIDOrName, string bstrDLL, string bstrTLB, string bstrPSDLL);
        void CreateServiceForApplication(string bstrApplicationIDOrName, string bstrServiceName, string bstrStartType,
            string bstrErrorControl, string bstrDependencies, string bstrRunAs, string bstrPassword, bool bDesktopOk);
        void ShutdownApplication(string bstrApplIDOrName);
    }

    public class COMAdminCatalogClass : COMAdminCatalog
    {
        public static string CatalogPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("COMADMIN_CATALOG");
                return string.IsNullOrEmpty(path)
                    ? Path.Combine(Path.GetTempPath(), "COMAdmin", "catalog.xml") : path;
            }
        }

        internal static XDocument Load()
        {
            return File.Exists(CatalogPath) ? XDocument.Load(CatalogPath) : new XDocument(new XElement("Catalog"));
        }

        internal static void Save(XDocument doc)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(CatalogPath)));
            doc.Save(CatalogPath);
        }

        internal static XElement FindApplication(XDocument doc, string idOrName)
        {
            XElement app = doc.Root.Elements("Application").FirstOrDefault(a =>
                (string)a.Attribute("Key") == idOrName || COMAdminCatalogObject.ReadValue(a, "Name") as string == idOrName);
            if (app == null)
            {
                throw new COMException("The application " + idOrName + " does not exist in the catalog.");
            }
            return app;
        }

        /// <summary>
        /// Any host other than localhost, this machine's name or a loopback address throws here,
        /// whereas COM+ connects to the catalog of a remote machine.
        /// </summary>
        public object Connect(string bstrCatalogServerName)
        {
            string host = bstrCatalogServerName;
            bool local = string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
            IPAddress address;
            if (!local && IPAddress.TryParse(host, out address))
            {
                local = IPAddress.IsLoopback(address);
            }
            if (!local)
            {
                throw new COMException("The catalog of " + host + " cannot be reached: only this machine's catalog is served.");
            }
            return GetCollection("Root");
        }

        public object GetCollection(string bstrCollName)
        {
            return new COMAdminCatalogCollection(bstrCollName, null);
        }

        /// <summary>
        /// Loads the DLL as a managed assembly and records each class that has a GuidAttribute.
        /// COM+ registers the components from the DLL and its type library; bstrTLB and bstrPSDLL
        /// are ignored here.
        /// </summary>
        public void InstallComponent(string bstrApplIDOrName, string bstrDLL, string bstrTLB, string bstrPSDLL)
        {
            XDocument doc = Load();
            XElement app = FindApplication(doc, bstrApplIDOrName);
            Assembly dll = Assembly.Load(File.ReadAllBytes(bstrDLL));
            foreach (Type type in dll.GetTypes().Where(t => t.IsClass && t.IsDefined(typeof(GuidAttribute), false)))
            {
                string clsid = "{" + type.GUID.ToString().ToUpperInvariant() + "}";
                app.Elements("Component").Where(c => (string)c.Attribute("Key") == clsid).Remove();
                var component = new XElement("Component", new XAttribute("Key", clsid));
                COMAdminCatalogObject.WriteValue(component, "Name", type.FullName);
                COMAdminCatalogObject.WriteValue(component, "DLL", bstrDLL);
                app.Add(component);
            }
            Save(doc);
        }

        /// <summary>
        /// Only records the service name and start type as attributes of the application, whereas
        /// COM+ sets the application up as a Windows service. The other arguments are ignored here.
        /// </summary>
        public void CreateServiceForApplication(string bstrApplicationIDOrName, string bstrServiceName, string bstrStartType,
            string bstrErrorControl, string bstrDependencies, string bstrRunAs, string bstrPassword, bool bDesktopOk)
        {
            XDocument doc = Load();
            XElement app = FindApplication(doc, bstrApplicationIDOrName);
            // As COM+ does: a library application runs in its caller's process, never as a service.
            if (Equals(COMAdminCatalogObject.ReadValue(app, "Activation"), COMAdminActivationOptions.COMAdminActivationInproc))
            {
                throw new COMException("The application " + bstrApplicationIDOrName + " is a library application: only a server application can run as a service.");
            }
            app.SetAttributeValue("Service", bstrServiceName);
            app.SetAttributeValue("ServiceStartType", bstrStartType);
            Save(doc);
        }

        public void ShutdownApplication(string bstrApplIDOrName)
        {
            // Nothing runs inside the catalog stand-in; the application only has to exist.
            FindApplication(Load(), bstrApplIDOrName);
        }
    }

    /// <summary>
    /// A collection read from the catalog file by Populate; Add and Remove change it in memory and
    /// SaveChanges writes it back.
    /// </summary>
    public class COMAdminCatalogCollection : IEnumerable
    {
        private readonly string _name;
        private readonly string _parentKey;
        private List<COMAdminCatalogObject> _items = new List<COMAdminCatalogObject>();

        internal COMAdminCatalogCollection(string name, string parentKey)
        {
            _name = name;
            _parentKey = parentKey;
        }

        private string ElementName
        {
            // Any collection name other than Applications is read as components, while COM+ has
            // further collections such as Roles.
            get { return _name == "Applications" ? "Application" : "Component"; }
        }

        private XElement Container(XDocument doc)
        {
            return _parentKey == null ? doc.Root : COMAdminCatalogClass.FindApplication(doc, _parentKey);
        }

        public int Count
        {
            get { return _items.Count; }
        }

        public void Populate()
        {
            XDocument doc = COMAdminCatalogClass.Load();
            _items = Container(doc).Elements(ElementName).Select(e => new COMAdminCatalogObject(new XElement(e))).ToList();
        }

        public object Add()
        {
            var item = new COMAdminCatalogObject(new XElement(ElementName, new XAttribute("Key", "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}")));
            _items.Add(item);
            return item;
        }

        public void Remove(int lIndex)
        {
            _items.RemoveAt(lIndex);
        }

        /// <summary>
        /// Returns the total item count, whereas COM+ returns the number of changes saved.
        /// </summary>
        public int SaveChanges()
        {
            XDocument doc = COMAdminCatalogClass.Load();
            XElement container = Container(doc);
            var saved = container.Elements(ElementName).ToList();
            foreach (XElement old in saved)
            {
                old.Remove();
            }
            foreach (COMAdminCatalogObject item in _items)
            {
                XElement element = new XElement(item.Element);
                // An application keeps the components that its own collection saved.
                XElement before = saved.FirstOrDefault(e => (string)e.Attribute("Key") == (string)item.Key);
                element.Elements("Component").Remove();
                if (before != null)
                {
                    element.Add(before.Elements("Component"));
                }
                container.Add(element);
            }
            COMAdminCatalogClass.Save(doc);
            return _items.Count;
        }

        public object GetCollection(string bstrCollName, object varObjectKey)
        {
            return new COMAdminCatalogCollection(bstrCollName, varObjectKey as string);
        }

        public IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }

    public class COMAdminCatalogObject
    {
        internal XElement Element { get; private set; }

        internal COMAdminCatalogObject(XElement element)
        {
            Element = element;
        }

        public object Key
        {
            get { return (string)Element.Attribute("Key"); }
        }

        public object Name
        {
            get { return get_Value("Name"); }
        }

        public object get_Value(string bstrPropName)
        {
            return ReadValue(Element, bstrPropName);
        }

        public void set_Value(string bstrPropName, object val)
        {
            if (bstrPropName == "ID")
            {
                Element.SetAttributeValue("Key", val);
                return;
            }
            WriteValue(Element, bstrPropName, val);
        }

        internal static object ReadValue(XElement element, string name)
        {
            if (name == "ID")
            {
                return (string)element.Attribute("Key");
            }
            XElement property = element.Elements("Property").FirstOrDefault(p => (string)p.Attribute("Name") == name);
            if (property == null)
            {
                return null;
            }
            Type type = Type.GetType((string)property.Attribute("Type"));
            return type.IsEnum ? Enum.Parse(type, property.Value) : Convert.ChangeType(property.Value, type);
        }

        internal static void WriteValue(XElement element, string name, object val)
        {
            element.Elements("Property").Where(p => (string)p.Attribute("Name") == name).Remove();
            if (val != null)
            {
                element.Add(new XElement("Property", new XAttribute("Name", name),
                    new XAttribute("Type", val.GetType().FullName), val.ToString()));
            }
        }
    }
}
