/*
 * PowerShell cmdlet that needs a local farm and a farm administrator. It looks up the farm's
 * ConversionService and, when the local server has no ConversionServiceInstance, creates one and
 * saves it. Only when the Provision switch is given does it also start the instance, whether it
 * was just created or already existed. A missing farm or service is reported through
 * ThrowTerminatingError with ResourceUnavailable.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    [Cmdlet("New", "EvviriaConversionServiceInstance", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    internal sealed class InstallEvviriaConversionInstance : SPCmdlet
    {
        /// <summary>
        /// Optional positional parameter at index 0. Left out, it is false, and the cmdlet only
        /// creates and saves the instance without provisioning it.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0)]
        public bool Provision
        {
            set;
            get;
        }

        protected override void InternalProcessRecord()
        {
            SPFarm localFarm = SPFarm.Local;
            if (null == localFarm)
            {
                this.ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), 
                    ErrorCategory.ResourceUnavailable,
                    this);
            }

            ConversionService service = localFarm.Services.GetValue<ConversionService>();
            if (null == service)
            {
                this.ThrowTerminatingError(new InvalidOperationException("The Evviria conversion service can not be found."),
                    ErrorCategory.ResourceUnavailable,
                    this);
            }

            SPServer localServer = SPServer.Local;
            // Only the local server's service instances are searched, so each server in the farm
            // needs its own run of the cmdlet.
            ConversionServiceInstance instance = localServer.ServiceInstances.GetValue<ConversionServiceInstance>();
            if (instance == null)
            {
                try
                {
                    instance = new ConversionServiceInstance(localServer, service);
                    // The new instance is saved with Update before Provision is called, so a
                    // provisioning failure still leaves the created instance in place.
                    instance.Update();
                    WriteResult("Create Evviria PDF conversion service instance successfully.");
                    if (this.Provision)
                    {
                        instance.Provision();
                        WriteResult("Start Evviria PDF conversion service instance successfully.");
                    }
                }
                catch (Exception ex)
                {
                    this.ThrowTerminatingError(ex,
                        ErrorCategory.ResourceUnavailable,
                        this);
                }
            }
            else
            {
                WriteResult("The Evviria PDF conversion service instance is already exist in local server.");
                if (this.Provision)
                {
                    instance.Provision();
                    WriteResult("Start Evviria PDF conversion service instance successfully.");
                }
            }
        }
    }
}
