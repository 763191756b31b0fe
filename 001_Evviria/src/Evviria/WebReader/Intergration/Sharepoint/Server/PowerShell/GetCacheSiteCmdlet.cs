/*
 * Resolves a web application from its URL and writes that application's reader cache site
 * collection to the PowerShell pipeline. The attributes limit the command to farm administrators
 * on a machine joined to a local farm. InternalProcessRecord checks each step in turn: local farm,
 * web application, then cache site. A missing result raises a terminating error, so WriteResult is
 * reached only when every lookup has succeeded.
 */
using System;
using System.Management.Automation;   // Windows PowerShell namespace
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// Get the SPEvviriaWebReader cache site collection object from the specified web application.
    /// </summary>
    [SPCmdlet(RequireLocalFarmExist = true,
              RequireUserFarmAdmin = true)]
    [Cmdlet(VerbsCommon.Get, "SPEvviriaWebReaderCacheSite", SupportsShouldProcess = true)]
    sealed class GetCacheSiteCmdlet : SPCmdlet
    {
        private string m_WebApplicationURL = null;

        /// <summary>
        /// Can be bound from the pipeline. The value is parsed with new Uri, so it must be an
        /// absolute address such as a full http URL.
        /// </summary>
        [Parameter(Mandatory = true, ValueFromPipeline = true)]
        [ValidateNotNull]
        public string WebApplicationURL
        {
            get { return this.m_WebApplicationURL; }
            set { this.m_WebApplicationURL = value; }
        }

        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }
            SPWebApplication webApp = SPWebApplication.Lookup(new Uri(this.m_WebApplicationURL));
            if (null == webApp)
            {
                ThrowTerminatingError(new InvalidOperationException("The specified web application can not be found."), ErrorCategory.ResourceUnavailable, this);
            }

            //Search the cache site collection object.
            SPSite site = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheSiteCollection(webApp);
            // A null here means the cache manager found no cache site collection for this web
            // application.
            if (null == site)
            {
                ThrowTerminatingError(new InvalidOperationException("The cache site cannot be found."), ErrorCategory.ResourceUnavailable, this);
            }

            WriteResult(site);
        }
    }
}
