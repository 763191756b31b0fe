/*
 * PowerShell cmdlet New-EvviriaConversionServiceApplicationProxy that connects the farm to a
 * conversion service application through a proxy. It needs the farm's ConversionServiceProxy and
 * stops if a conversion application proxy already exists. The target application comes from the
 * ServiceApplication parameter, and its Uri is taken from the ISharedServiceApplication interface.
 * The new proxy is built on that Uri, provisioned, set Online and saved. It is then added to the
 * farm's default proxy group, so web applications using that group can reach the service, and
 * finally written to the pipeline.
 */
using System;
using System.Management.Automation;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// Create the conversion service proxy for entire farm
    /// </summary>
    [Cmdlet(VerbsCommon.New, "EvviriaConversionServiceApplicationProxy", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    sealed class NewConversionServiceApplicationProxy : SPCmdlet
    {
        ConversionServiceApplication m_ConversionServiceApp = null;

        [Parameter(Mandatory = true, Position = 0)]
        [ValidateNotNullOrEmpty]
        public string Name { get; set; }

        /// <summary>
        /// A public field, not a property, bound as a parameter in the "ServiceApplication" set; it
        /// also accepts an application piped from the create cmdlet.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true, ParameterSetName = "ServiceApplication")]
        [ValidateNotNullOrEmpty]
        public SPServiceApplicationPipeBind ServiceApplication;

        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }

            ConversionServiceProxy serviceProxy = farm.ServiceProxies.GetValue<ConversionServiceProxy>();
            if (null == serviceProxy)
            {
                ThrowTerminatingError(new InvalidOperationException("The Evviria PDF conversion service proxy can not be found."), ErrorCategory.NotInstalled, this);
                SkipProcessCurrentRecord();
            }

            // Only one conversion application proxy is allowed, so finding any existing one ends
            // the command.
            ConversionServiceApplicationProxy serviceAppProxy = serviceProxy.ApplicationProxies.GetValue<ConversionServiceApplicationProxy>();
            if (null != serviceAppProxy)
            {
                ThrowTerminatingError(new InvalidOperationException("The Evviria PDF conversion service application proxy is already exists."), ErrorCategory.ResourceExists, this);
                SkipProcessCurrentRecord();
            }

            SPServiceApplication service_app = ServiceApplication.Read();
            if (service_app == null)
            {
                WriteError(new InvalidOperationException("The Service application can not be found."), ErrorCategory.ResourceExists, service_app);
                SkipProcessCurrentRecord();
            }
           
            Uri uri = null;
            // The `as` cast gives null for applications that do not implement
            // ISharedServiceApplication, and those cannot supply a Uri.
            ISharedServiceApplication service_app_i = service_app as ISharedServiceApplication;
            if (service_app_i == null)
            {
                WriteError(new InvalidOperationException("The Service application can not be found."), ErrorCategory.ResourceExists, service_app);
                SkipProcessCurrentRecord();
            }
            uri = service_app_i.Uri;

            // When the application exposes no Uri, nothing is created and no error is written.
            if (null != uri && ShouldProcess(Name))
            {
                ConversionServiceApplicationProxy proxy = new ConversionServiceApplicationProxy(Name, serviceProxy, uri);
                // Provisions first and then sets Online, and Update(true) saves both changes
                // together.
                proxy.Provision();
                if (SPObjectStatus.Online != proxy.Status)
                {
                    proxy.Status = SPObjectStatus.Online;
                }
                proxy.Update(true);

                SPServiceApplicationProxyGroup default_group = SPServiceApplicationProxyGroup.Default;
                default_group.Add(proxy);
                // Saves the group's new membership; adding the proxy alone does not save it.
                default_group.Update(true);

                WriteObject(proxy);
            }
        }
    }
}
