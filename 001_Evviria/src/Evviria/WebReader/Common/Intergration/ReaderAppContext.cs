using System;
using System.Xml;
using IBatisNet.DataMapper;
using IBatisNet.DataMapper.Configuration;
using LorreMex.Helper;

namespace Evviria.WebReader.Common.Intergration
{
    /// <summary>
    /// The adapters of the hosting portal. InitContext builds them from adapters.xml files:
    /// &lt;adapter name="DocStore" type="Namespace.Class, Assembly"/&gt; sets the property of that
    /// name; a &lt;property name="..." type="..."/&gt; child builds an object for a property of the
    /// adapter (nested the same way), and &lt;property name="..." ref="SqlMapper"/&gt; gives the
    /// iBatis mapper of SqlMap.config.
    /// </summary>
    public static class ReaderAppContext
    {
        private static readonly object _initLock = new object();
        private static bool _initialized;

        public static IDocStore DocStore { get; set; }

        public static IUserStore UserStore { get; set; }

        public static ICacheStoreProvider CacheStoreProvider { get; set; }

        public static IConfig Config { get; set; }

        public static ITaskStore ConversionTaskStore { get; set; }

        public static IWCFKnownTypesHandler WCFKnownTypesHandler { get; set; }

        /// <summary>
        /// Builds the adapters once; the conversion service calls this on every request. A failed
        /// build throws and is tried again by the next call.
        /// </summary>
        public static void InitContext(string[] adapterFiles)
        {
            lock (_initLock)
            {
                if (_initialized)
                {
                    return;
                }
                foreach (string adapterFile in adapterFiles)
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(adapterFile);
                    foreach (XmlElement adapter in xml.DocumentElement.SelectNodes("adapter"))
                    {
                        typeof(ReaderAppContext).GetProperty(adapter.GetAttribute("name")).SetValue(null, CreateObject(adapter), null);
                    }
                }
                _initialized = true;
            }
        }

        private static object CreateObject(XmlElement element)
        {
            Type type = Type.GetType(element.GetAttribute("type"), true);
            object instance = Activator.CreateInstance(type);
            foreach (XmlElement property in element.SelectNodes("property"))
            {
                object value = property.GetAttribute("ref") == "SqlMapper" ? CreateSqlMapper() : CreateObject(property);
                type.GetProperty(property.GetAttribute("name")).SetValue(instance, value, null);
            }
            return instance;
        }

        private static ISqlMapper CreateSqlMapper()
        {
            ISqlMapper mapper = new DomSqlMapBuilder().Configure(ConfigFileUrlHelper.GetSqlMapperConfigFileUrl());
            mapper.DataSource.ConnectionString = ConfigFileUrlHelper.GetSqlMapperConnectString();
            return mapper;
        }
    }
}
