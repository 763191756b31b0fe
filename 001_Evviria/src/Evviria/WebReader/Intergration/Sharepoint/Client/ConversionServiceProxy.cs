/*
 * SharePoint service proxy that creates ConversionServiceApplicationProxy objects and reports
 * their localized name and description. Through IServiceProxyAdministration the farm asks which
 * proxy types exist, then requests one. CreateProxy accepts only the single type that
 * GetProxyTypes lists.
 */
using System;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Intergration.Sharepoint.Helper;

namespace Evviria.WebReader.Intergration.Sharepoint.Client
{
    /// <summary>
    /// These attributes bind the class to fixed identifiers and link it to the service application
    /// and version given, with ConversionServiceApplicationProxy as the proxy type.
    /// </summary>
    [System.Runtime.InteropServices.Guid("040DF5DF-44C0-4CB1-B55D-57DFA9A4B8DA")]
    [SupportedServiceApplication("4401E2D6-5546-4A62-8BA2-82FEFD2A821D", "1.0.0.0", typeof(ConversionServiceApplicationProxy))]
    public class ConversionServiceProxy : SPIisWebServiceProxy, IServiceProxyAdministration
    {
        
        /// <summary>
        /// SharePoint persisted objects are rebuilt through a parameterless constructor.
        /// </summary>
        public ConversionServiceProxy()
        {

        }
        /// <summary>
        /// Creates the proxy with the given farm as its parent.
        /// </summary>
        public ConversionServiceProxy(SPFarm farm)
            : base(farm)
        {

        }
        public SPServiceApplicationProxy CreateProxy(Type serviceApplicationProxyType, string name, Uri serviceApplicationUri, SPServiceProvisioningContext provisioningContext)
        {


            //To create a proxy, the proxy must be of type ConversionServiceApplicationProxy
            if (serviceApplicationProxyType != typeof(ConversionServiceApplicationProxy))
            {
                // Any type other than the one in GetProxyTypes is refused.
                throw new System.NotSupportedException();
            }
            // The new proxy gets this object as its parent service proxy, plus the given name and
            // URI.
            return new ConversionServiceApplicationProxy(name, this, serviceApplicationUri);

        }


        public SPPersistedTypeDescription GetProxyTypeDescription(Type serviceApplicationProxyType)
        {
            // The name and description come from the EvviriaWebReader resources, looked up by
            // key.
            return new SPPersistedTypeDescription(SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceApplicationProxyType;", false),
            SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceApplicationProxyDescription;", false));
        }

        public Type[] GetProxyTypes()
        {
            // A single-element list. Adding a type here also needs a matching branch in
            // CreateProxy.
            return new Type[] { typeof(ConversionServiceApplicationProxy) };
        }

        //This is the Name of the Service Application Proxy Type
        public override string TypeName
        {
            // The display name comes from the same resource set as the proxy type description.
            get { return SharepointHelper.GetLocalizedString("$Resources:EvviriaWebReader,ConversionServiceProxyName;", false); }
        }
    }
}
