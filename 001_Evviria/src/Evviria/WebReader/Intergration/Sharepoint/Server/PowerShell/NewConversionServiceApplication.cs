/*
 * PowerShell cmdlet New-EvviriaConversionServiceApplication that creates the single conversion
 * service application in the local farm. It looks up the farm, then the ConversionService
 * registered in it. It stops if an application already exists and resolves the named IIS
 * application pool. Then it creates, saves, brings online, adds an HTTPS endpoint to, and
 * provisions the new application. The new application object is written to the pipeline so that it
 * can be passed on, for example to the proxy cmdlet.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// Create a new Evviria conversion service application
    /// </summary>
    [Cmdlet(VerbsCommon.New, "EvviriaConversionServiceApplication", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    sealed class NewConversionServiceApplication : SPCmdlet
    {
        /// <summary>
        /// Backing field for ApplicationPool.
        /// </summary>
        private SPIisWebServiceApplicationPoolPipeBind m_ApplicationPool;

        [Parameter(Mandatory = true, Position = 0)]
        [ValidateNotNullOrEmpty]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Can come from the pipeline, so a pool object piped in fills this parameter.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true)]
        [ValidateNotNull]
        public SPIisWebServiceApplicationPoolPipeBind ApplicationPool
        {
            get
            {
                return m_ApplicationPool;
            }
            set
            {
                m_ApplicationPool = value;
            }
        }

        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }

            ConversionService service = farm.Services.GetValue<ConversionService>();
            if (null == service)
            {
                ThrowTerminatingError(new InvalidOperationException("The Evviria conversion service can not be found."), ErrorCategory.ResourceUnavailable, this);
            }

            ConversionServiceApplication conv_app = service.Applications.GetValue<ConversionServiceApplication>();
            // Only one application per service is expected, so a second one is reported as a
            // non-terminating error and the base class is asked to skip this record.
            if (null != conv_app)
            {
                WriteError(new InvalidOperationException("The Evviria PDF conversion Service application is already exists."), ErrorCategory.ResourceExists, conv_app);
                SkipProcessCurrentRecord();
            }

            // Read resolves the pipe-bind value into the actual pool object; a name that matches
            // no pool gives null.
            SPIisWebServiceApplicationPool applicationPool = this.ApplicationPool.Read();
            if (null == applicationPool)
            {
                WriteError(new InvalidOperationException("The specified application pool can not be found."), ErrorCategory.InvalidArgument, this);
                SkipProcessCurrentRecord();
            }

            // With SupportsShouldProcess set, -WhatIf or a declined -Confirm skips all creation
            // below.
            if (ShouldProcess(this.Name))
            {
                ConversionServiceApplication serviceApp = ConversionServiceApplication.Create(this.Name, service, applicationPool);
                // Saves the new object once before its status and endpoint are changed.
                serviceApp.Update();

                if (SPObjectStatus.Online != serviceApp.Status)
                {
                    serviceApp.Status = SPObjectStatus.Online;
                }
                // Adds an endpoint with an empty name, bound over HTTPS.
                serviceApp.AddServiceEndpoint(string.Empty, SPIisWebServiceBindingType.Https);
                serviceApp.Update(true);
                // Provisioning runs last, after the Online status and the endpoint have been saved
                // by the preceding Update.
                serviceApp.Provision();

                this.WriteObject(serviceApp);
            }
        }
    }
}
