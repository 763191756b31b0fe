/*
 * Registers the conversion service with the SharePoint farm and lets the farm's
 * service-application framework create its applications and proxies. ConversionService accepts
 * only ConversionServiceApplication as an application type and rejects other types with
 * NotSupportedException. It sends the farm's create link to a custom admin page. CreateApplication
 * and CreateProxy first look for an existing object by name and build a new one only when none is
 * found, so repeated provisioning returns the same instance. ConversionServiceInstance stands for
 * the service on one server and reads its names and description from localized resources.
 */
using System;
using System.Runtime.InteropServices;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Intergration.Sharepoint.Client;

namespace Evviria.WebReader.Intergration.Sharepoint.Server{
	public class ConversionServiceInstance : SPIisWebServiceInstance
	{
		
		/// <summary>
		/// The parameterless constructor is kept for SharePoint's persisted-object deserialization.
		/// </summary>
		public ConversionServiceInstance()
		{ }

		public ConversionServiceInstance(SPServer server, ConversionService service)
			: base(server, service)
		{ }

		public override string DisplayName
		{
            get { return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceName;", false); }
        }

		public override string Description
		{
			get
			{
                return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceDescription;", false);
			}
		}

		public override string TypeName
		{
			get 
			{
                // TypeName uses the same resource key as DisplayName, so both show the same text.
                return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceName;", false);
			}
		}

        
    }

    [Guid("0CA297B0-B46B-4B9E-87CB-65CBAEF7DEF1")]
	public class ConversionService : SPIisWebService, IServiceAdministration
	{
		public ConversionService()
		{ }

        public ConversionService(SPFarm farm)
			: base(farm)
		{ }

        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            //let use a custom page to create Service Apllication
            return new SPAdministrationLink("/_admin/EvviriaWebReaderService/Create.aspx");
        }

        public SPServiceApplication CreateApplication(string name, Type serviceApplicationType,
                    SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplicationType != typeof(ConversionServiceApplication))
                throw new NotSupportedException();
            if (provisioningContext == null)
                throw new ArgumentNullException("provisioningContext");

            // The lookup is scoped by name and by this service's Id as parent, so an application
            // with the same name under another parent is not returned.
            ConversionServiceApplication app = this.Farm.GetObject(name, base.Id, serviceApplicationType) as ConversionServiceApplication;
            if (app == null)
            {
                // The new application runs in the application pool chosen in the provisioning
                // context.
                app = ConversionServiceApplication.Create(
                    name,
                    this,
                    provisioningContext.IisWebServiceApplicationPool);
            }
            return app;
        }

        public SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication,
                SPServiceProvisioningContext provisioningContext)
        {
            if (serviceApplication.GetType() != typeof(ConversionServiceApplication))
                throw new NotSupportedException();

            if (serviceApplication == null)
                throw new ArgumentNullException("serviceApplication");

            // The farm-level proxy must already be registered. This method does not create it and
            // throws InvalidOperationException if it is missing.
            ConversionServiceProxy proxy = base.Farm.ServiceProxies.GetValue<ConversionServiceProxy>();
            if (proxy == null)
                throw new InvalidOperationException("ConversionServiceProxy does not exist in the farm.");

            // An existing application proxy with this name is returned as is, without comparing
            // its Uri to the given application's.
            ConversionServiceApplicationProxy appProxy = proxy.ApplicationProxies.GetValue<ConversionServiceApplicationProxy>(name);
            if (appProxy == null)
            {
                // A new application proxy takes its endpoint Uri from the service application.
                Uri serviceUri = ((ConversionServiceApplication)serviceApplication).Uri;
                appProxy = new ConversionServiceApplicationProxy(name, proxy, serviceUri);
            }
            return appProxy;
        }

        public SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType)
        {
            if (serviceApplicationType != typeof(ConversionServiceApplication))
                throw new NotSupportedException();
            string typeName = SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceName;", false);
            string desc = SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceDescription;", false);
            return new SPPersistedTypeDescription(typeName, desc);

        }

        public Type[] GetApplicationTypes()
        {
            // Each entry here must also pass the type checks in CreateApplication and
            // GetApplicationTypeDescription, which accept only this one type.
            return new Type[] { typeof(ConversionServiceApplication) };
        }   
    }
}
