/*
 * Two farm-admin PowerShell cmdlets work on the cache site collection of a web application, and
 * both find that site through WebAppCacheMangaer.GetCacheSiteCollection.
 * Remove-SPEvviriaWebReaderCache asks RemoveAllCache to clear the site. It reports the error text
 * that call returns as a warning, or a success message when there is none.
 * Get-SPEvviriaWebReaderCacheMaxSize reports the StorageMaximumLevel of the site's quota. Both
 * check the local farm and the WebApplication parameter before they open the site, and both
 * dispose that SPSite with a using block.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using System.Collections.Generic;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// This PowerShell command will remove all caches that are stored in sharepoint.
    /// </summary>
    [Cmdlet(VerbsCommon.Remove,"SPEvviriaWebReaderCache", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    internal sealed class RemoveAllCacheCmdlet : SPCmdlet
    {
        /// <summary>
        /// Backing field for the WebApplication parameter, filled by PowerShell parameter binding
        /// from the command line or the pipeline.
        /// </summary>
        private SPWebApplication m_WebApplication;

        /// <summary>
        /// Sharepoint Web application
        /// </summary>
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true), ValidateNotNull]
        public SPWebApplication WebApplication
        {
            get { return m_WebApplication; }
            set { m_WebApplication = value; }
        }

        /// <summary>
        /// The order is farm check, then parameter check, then cache site lookup, so the site is
        /// only opened once both preconditions have been checked.
        /// </summary>
        protected override void InternalProcessRecord()
        {
            //check local farm existence
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }

            if (null == this.WebApplication)
            {
                ThrowTerminatingError(new InvalidOperationException("The specified web application could not be found."), ErrorCategory.ResourceUnavailable, this);
            }

            //get cache site and remove all caches
            try
            {
                // The SPSite returned by the manager belongs to this method and is disposed when
                // the using block ends.
                using (SPSite cacheSite = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheSiteCollection(this.WebApplication))
                {
                    if (cacheSite == null)
                    {
                        ThrowTerminatingError(new InvalidOperationException("The cache site cannot be found."), ErrorCategory.ResourceUnavailable, this);
                    }
                    else
                    {
                        // RemoveAllCache reports trouble as text instead of an exception. An empty
                        // string means every cache was removed, and a non-empty one carries the
                        // error details.
                        string strRt = WebAppCacheTimerJob.WebAppCacheMangaer.RemoveAllCache(cacheSite);
                        // A non-empty result becomes a warning, not a terminating error, so the
                        // command still completes.
                        if (strRt.Length > 0)
                        {
                            WriteWarning("Remove caches error:\n" + strRt);
                        }
                        else
                        {
                            WriteResult("All of the caches have been removed successfully!");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the removal is reported as a terminating error
                // in the ResourceUnavailable category.
                ThrowTerminatingError(ex, ErrorCategory.ResourceUnavailable, this);
            }
        }
    }

    /// <summary>
    /// Get the quota of the cache.
    /// </summary>
    [Cmdlet(VerbsCommon.Get, "SPEvviriaWebReaderCacheMaxSize", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    internal sealed class GetCacheMaxSizeInBytesCmdlet : SPCmdlet
    {
        /// <summary>
        /// Backing field for the WebApplication parameter of the quota cmdlet.
        /// </summary>
        private SPWebApplication m_WebApplication;

        /// <summary>
        /// Sharepoint Web application
        /// </summary>
        [ValidateNotNull]
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true)]
        public SPWebApplication WebApplication
        {
            get { return m_WebApplication; }
            set { m_WebApplication = value; }
        }

        /// <summary>
        /// Checks run in the same order as in the removal cmdlet, but errors are classed as
        /// InvalidOperation and there is no catch, so exceptions from the site lookup propagate
        /// unchanged.
        /// </summary>
        protected override void InternalProcessRecord()
        {
            //check local farm existence
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.InvalidOperation, this);
            }

            if (null == this.WebApplication)
            {
                ThrowTerminatingError(new InvalidOperationException("The specified web application can not be found."), ErrorCategory.InvalidOperation, this);
            }

            using (SPSite siteCollection = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheSiteCollection(this.WebApplication))
            {
                if (siteCollection == null)
                {
                    ThrowTerminatingError(new InvalidOperationException("The cache site collection cannot be found."), ErrorCategory.InvalidOperation, this);
                }
                // The quota object of the cache site collection; a missing quota is reported as a
                // terminating error.
                SPQuota quota = siteCollection.Quota;
                if (quota == null)
                {
                    ThrowTerminatingError(new InvalidOperationException("The quota of the cache site had not been set."), ErrorCategory.InvalidOperation, this);
                }
                // StorageMaximumLevel is the byte limit of the quota, written as the cmdlet's text
                // result.
                WriteResult("The max size of the cache in bytes is:" + quota.StorageMaximumLevel.ToString());
            }
        }
    }
}
