/*
 * Hosts the conversion service as a SharePoint service application that is also the WCF
 * IConversionService, with one instance serving concurrent calls. Each service call first runs
 * _InitEvviriaContext, which under a lock initializes the reader application context from
 * adapters.xml and creates the environment and the ConversionManager once, using the current WCF
 * channel's local address as base URL. ProcessRequest hands requests to that manager, and
 * GetCacheItem returns file bytes only for paths the manager accepts as its cache. Create
 * validates arguments, saves the new application and adds HTTP and HTTPS endpoints. A persisted
 * settings dictionary is read and written through the setting methods.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Principal;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using System.Collections.Generic;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Conversion.Framework.Remoting;
using System.ServiceModel;
using System.Runtime.InteropServices;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Envrionment;

namespace Evviria.WebReader.Intergration.Sharepoint.Server
{
    /// <summary>
    /// Conversion service.
    /// </summary>
    [Guid("4401E2D6-5546-4A62-8BA2-82FEFD2A821D")]
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple
        )]
    public class ConversionServiceApplication : SPIisWebServiceApplication,
        IConversionService
    {
        /// <summary>
        /// Persisted with the application in the farm configuration. The named constructor creates
        /// it with OrdinalIgnoreCase, so keys Timeout and timeout are the same entry; the
        /// parameterless constructor leaves it to what persistence restores.
        /// </summary>
        [Persisted]
        private Dictionary<string, object> _settingsDictionary;
        /// <summary>
        /// Both stay null until the init method creates them, and are reused by every later call;
        /// ProcessRequest and GetCacheItem test _manager for the case where init failed.
        /// </summary>
        protected IConversionServiceEnvrionment _env = null;
        protected ConversionManager _manager = null;

        /// <summary>
        /// Serializes the init method, because ConcurrencyMode.Multiple lets WCF run calls in
        /// parallel on the single instance.
        /// </summary>
        private object _lock;

        #region Constructors

        /// <summary>
        /// Used when the object is rebuilt from persistence, so only the lock is created here.
        /// </summary>
        public ConversionServiceApplication()
        {
            _lock = new object();
        }

        private ConversionServiceApplication(string name, ConversionService service, SPIisWebServiceApplicationPool appPool)
            : base(name, service, appPool)
        {
            _lock = new object();
            _settingsDictionary = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        }
        #endregion

        #region Internal Impl
        /// <summary>
        /// Runs at the start of every service call. InitContext is called each time inside the
        /// lock, while the environment and manager are created only on the first success. Any
        /// exception is logged and swallowed, leaving _manager null for the caller to detect.
        /// </summary>
        private void _InitEvviriaContext()
        {
            // Init Evviria App Context
            string adaptersConfigPath = SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService\\Config\\adapters.xml");

            string[] adapterConfigBootstrap = new string[] { adaptersConfigPath };
            lock (_lock)
            {
                try
                {
                    ReaderAppContext.InitContext(adapterConfigBootstrap);
                    if (_env == null)
                    {
                        _env = new Service.ReaderEnvrionment();
                    }
                    if (_manager == null)
                    {
                        // Takes the base URL from the WCF call in progress, so this must run
                        // inside a service operation where OperationContext.Current is set.
                        Uri serviceBaseUrl = OperationContext.Current.Channel.LocalAddress.Uri;
                        _manager = new ConversionManager(_env, ReaderAppContext.ConversionTaskStore,
                            serviceBaseUrl);
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Unexpected exception while initializing the conversion service.", e);
                }
            }
        }

        #endregion
        #region Public Functions (Static Create)

        /// <summary>
        /// Create the service.
        /// </summary>
        /// <param name="name">The service name.</param>
        /// <param name="service">The service.</param>
        /// <param name="appPool">Application pool.</param>
        /// <exception cref="ArgumentNullException">This function does not allow empty parameters.</exception>
        public static ConversionServiceApplication Create(string name, ConversionService service, SPIisWebServiceApplicationPool appPool)
        {
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }
            if (appPool == null)
            {
                throw new ArgumentNullException("appPool");
            }

            ConversionServiceApplication serviceApp = new ConversionServiceApplication(name, service, appPool);
            // The application is saved first; then the http endpoint, which DefaultEndpointName
            // makes the default, and an https endpoint at relative address secure are added.
            serviceApp.Update();

            serviceApp.AddServiceEndpoint("http", SPIisWebServiceBindingType.Http);
            serviceApp.AddServiceEndpoint("https", SPIisWebServiceBindingType.Https, "secure");

            return serviceApp;
        }
        #endregion

        #region Public Properties
        /// <summary>
        /// Default service endpoint name.
        /// </summary>
        protected override string DefaultEndpointName
        {
            // Must match the name of the HTTP endpoint added in Create.
            get { return "http"; }
        }

        /// <summary>
        /// The service Type.
        /// </summary>
        public override string TypeName
        {
            get
            {
                return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceApplicationType;", false);
            }
        }
        /// <summary>
        /// Install path for the service.
        /// </summary>
        protected override string  InstallPath
        {
            get
            {
                return SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService");
            }
        }
        /// <summary>
        /// Virtual path for the service.
        /// </summary>
        protected override string VirtualPath
        {
            get
            {
                return "EvviriaWebReaderService.svc";
            }
        }
        /// <summary>
        /// The conversion service Class id.
        /// </summary>
        public override Guid ApplicationClassId
        {
            get
            {
                // Same value as the Guid attribute on the class.
                return new Guid("4401E2D6-5546-4A62-8BA2-82FEFD2A821D");
            }
        }

        /// <summary>
        /// The version of this service
        /// </summary>
        public override Version ApplicationVersion
        {
            get
            {
                return new Version("1.0.0.0");
            }
        }

        /// <summary>
        /// The relative url for Manage Link
        /// </summary>
        /// <value></value>
        public override SPAdministrationLink ManageLink
        {
            get
            {
                // Both links open the same Manage.aspx page, told apart by the type query value
                // and carrying this application's Id.
                return new SPAdministrationLink("/_admin/EvviriaWebReaderService/Manage.aspx?type=manage&id=" + this.Id.ToString());
            }
        }
        /// <summary>
        /// The relative url for Properties Link.
        /// </summary>
        /// <value></value>
        public override SPAdministrationLink PropertiesLink
        {
            get
            {
                return new SPAdministrationLink("/_admin/EvviriaWebReaderService/Manage.aspx?type=properties&id=" + this.Id.ToString());
            }
        }
        #endregion

        #region IConversionService members

        /// <summary>
        /// Process the conversion request.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <returns>A conversion response.</returns>
        public ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            // Init runs before the null check, so even a null request initializes the context
            // first.
            _InitEvviriaContext();

            ConversionResponse response = null;
            if (request == null)
            {
                throw new ArgumentException("Null request in ProcessRequest");
            }
            // If init failed, the manager is null and the call logs a warning and returns null
            // instead of throwing.
            if (_manager != null)
            {
                response = _manager.ProcessRequest(request);
            }
            else
            {
                Logger.Warn("Process request failed, because the conversion manager has not been initialized.");
            }
            return response;
        }

        /// <summary>
        /// Get cache item directly from a local path inside the conversion cache folder.
        /// </summary>
        /// <param name="localPath">A local path.</param>
        /// <returns>A conversion request.</returns>
        public ConversionResponse GetCacheItem(string localPath)
        {
            _InitEvviriaContext();

            ConversionResponse response = null;

            try
            {
                // All three checks must pass: the file exists, the manager is initialized, and the
                // manager reports the path as inside its cache; otherwise the result is
                // ItemNotGenerated, not an error.
                if (File.Exists(localPath) && _manager != null && _manager.IsLocalCachePath(localPath))
                {
                    response = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    response.Data = File.ReadAllBytes(localPath);
                }
                else
                {
                    response = new ConversionResponse(ConversionState.ItemNotGenerated, FXPDFError.ERROR_SUCCESS);
                }

            }
            catch (Exception e)
            {
                // An IOException, for example a file removed between the check and the read,
                // counts as not generated; any other exception is logged and returned as the
                // Exception state. The error code stays ERROR_SUCCESS in every branch, so the
                // state carries the outcome.
                if (e is IOException)
                {
                    response = new ConversionResponse(ConversionState.ItemNotGenerated, FXPDFError.ERROR_SUCCESS);
                }
                else
                {
                    Logger.Error("Unexpected exception while getting cache from local path.", e);
                    response = new ConversionResponse(ConversionState.Exception, FXPDFError.ERROR_SUCCESS);
                }
            }

            return response;

        }
        #endregion

        public bool ContainsSettingKey(string settingKey)
        {
            return _settingsDictionary.ContainsKey(settingKey);
        }

        /// <summary>
        /// Returns false with value left at default(T) when the key is absent or the stored object
        /// is not a T; for example, an int stored under a key and read as string gives false and
        /// null.
        /// </summary>
        public bool GetSettingValue<T>(string settingKey, out T value)
        {
            object objectValue;
            value = default(T);
            if (!this._settingsDictionary.TryGetValue(settingKey, out objectValue))
            {
                return false;
            }
            if (!(objectValue is T))
            {
                return false;
            }
            value = (T)objectValue;
            return true;
        }

        /// <summary>
        /// Adds or overwrites the key. The change stays in memory until Update saves the object,
        /// which happens here only when bUpdate is true, so several settings can be set with false
        /// and saved by a last call with true.
        /// </summary>
        public void SetSettingValue(string settingKey, object value, bool bUpdate)
        {
            if (this.ContainsSettingKey(settingKey))
            {
                this._settingsDictionary[settingKey] = value;
            }
            else
            {
                this._settingsDictionary.Add(settingKey, value);
            }
            if (bUpdate)
            {
                this.Update();
            }
        }
    }
}
