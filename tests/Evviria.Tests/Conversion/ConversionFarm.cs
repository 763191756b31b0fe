using System;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Conversion.Framework.Remoting;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using MySqlConnector;
using WebAppCacheTimerJob;

namespace Evviria.Tests.Conversion
{
    /// <summary>
    /// The farm the conversion service works in: the task database settings saved as AdminSettings
    /// saves them, the service application provisioned by its installer feature (deactivated again
    /// on Dispose if this fixture activated it), the cache sites, the adapters built from the service's
    /// adapters.xml, and a manager created as ConversionServiceApplication._InitEvviriaContext does.
    /// </summary>
    public sealed class ConversionFarm : IDisposable
    {
        public const string Connection = "server=127.0.0.1;database=EvviriaWebReader;user id=evviria;password=evviria";
        public static readonly string CacheRoot = Path.Combine(TestFarm.Folder, "conversion-cache");
        private readonly bool _activated;

        public ConversionFarm()
        {
            TestFarm.Use();
            Assert(SaveDatabaseSettings("evviria") == "", "Saving the database settings");
            if (ServiceApplication == null)
            {
                Shell("Enable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller");
                _activated = true;
            }
            SetServiceSetting("Evviria_PDF_DOC_SAVE_PATH", CacheRoot);
            // The cache site of each web application, made by the feature's cache create job run as
            // Start-SPTimerJob runs it.
            Shell("Start-SPTimerJob", "-Identity", WebAppCacheMangaer.GetCreateJobName());
            // Other tests may have built the adapters from the web's adapters.xml already; the
            // service builds them from its own.
            typeof(ReaderAppContext).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ReaderAppContext.InitContext(new[] { SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService\\Config\\adapters.xml") });
            // As in the service's process, SPIisWebServiceApplication.Current is the application
            // a request came to; worker threads then get the one the process serves.
            using (ChannelFactory<IConversionService> factory = new ChannelFactory<IConversionService>(new BasicHttpBinding(), new EndpointAddress(ServiceApplication.Uri)))
            using (new OperationContextScope((IContextChannel)factory.CreateChannel()))
            {
                Manager = NewManager();
            }
        }

        public ConversionManager Manager { get; private set; }

        public static ITaskStore Store
        {
            get { return ReaderAppContext.ConversionTaskStore; }
        }

        public static ConversionServiceApplication ServiceApplication
        {
            get
            {
                ConversionService service = SPFarm.Local.Services.GetValue<ConversionService>();
                return service == null ? null : service.Applications.GetValue<ConversionServiceApplication>();
            }
        }

        public ConversionManager NewManager()
        {
            return new ConversionManager(new global::Service.ReaderEnvrionment(), ReaderAppContext.ConversionTaskStore, ServiceApplication.Uri);
        }

        /// <summary>What AdminSettings.btnOK_Click does with the form's values; returns the error shown.</summary>
        public static string SaveDatabaseSettings(string password)
        {
            string dataBase = "EvviriaWebReader";
            string error = "";
            if (SharepointHelper.CheckEvviriaDataBase("127.0.0.1", ref dataBase, "evviria", password, SharepointHelper.SqlAuthentication, ref error))
            {
                SharepointHelper.UpdateDatabseSettings("127.0.0.1", dataBase, "evviria", password, SharepointHelper.SqlAuthentication);
            }
            return error;
        }

        public static void SetServiceSetting(string key, object value)
        {
            ServiceApplication.SetSettingValue(key, value, true);
        }

        public static void Sql(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(Connection))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>Uploads into the root web's "Shared Documents"; the document as SharepointDocStore finds it by id.</summary>
        public static BaseDocument Upload(string name, byte[] pdf)
        {
            using (SPSite site = new SPSite(Environment.GetEnvironmentVariable("SHAREPOINT_WEBAPP_URL") ?? "http://localhost:8080/"))
            using (SPWeb web = site.OpenWeb())
            {
                SPFile file = web.Lists["Shared Documents"].RootFolder.Files.Add(name, pdf, true);
                return ReaderAppContext.DocStore.GetDocument(EvviriaHttpUtils.EncryptQueryString(
                    "docid=" + file.UniqueId + "&webid=" + web.ID + "&siteid=" + site.ID + "&v="));
            }
        }

        public void Dispose()
        {
            if (_activated)
            {
                Shell("Disable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller");
            }
        }

        private static void Shell(params string[] args)
        {
            Assert(SPShell.Program.Main(args) == 0, string.Join(" ", args));
        }

        private static void Assert(bool condition, string what)
        {
            if (!condition)
            {
                throw new InvalidOperationException(what + " failed.");
            }
        }
    }
}
