/*
 * PowerShell cmdlet that caps the storage of a web application's cache site collection by
 * rewriting its quota. After the farm and WebApplication checks, ShouldProcess gates the change,
 * so -WhatIf or a declined -Confirm leaves the quota untouched. A positive MaxCacheSizeInBytes
 * becomes the quota's maximum level, and 80 percent of it becomes the warning level; any other
 * value goes to a terminating error. The site collection is disposed by the using block.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using System;
using System.Management.Automation;
using WebAppCacheTimerJob;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    [Cmdlet(VerbsCommon.Set, "SPEvviriaWebReaderCacheMaxSize", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    sealed internal class SetCacheMaxSizeInBytesCmdlet : SPCmdlet
    {
        private SPWebApplication m_WebApplication;

        /// <summary>
        /// Position 1 follows WebApplication at position 0, so both can be passed positionally as
        /// the web application and then the size.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1)]
        [ValidateNotNull]
        public long MaxCacheSizeInBytes { get; set; }

        [ValidateNotNull]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        public SPWebApplication WebApplication
        {
            get { return m_WebApplication; }
            set { m_WebApplication = value; }
        }

        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                base.ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."),
                              ErrorCategory.ResourceUnavailable, this);
            }
            if (null == WebApplication)
            {
                base.ThrowTerminatingError(new InvalidOperationException("The specified web application can not be found."),
                         ErrorCategory.ResourceUnavailable, this);
            }
            if (ShouldProcess(WebApplication.Name))
            {
                using (SPSite cacheSiteCol = WebAppCacheMangaer.GetCacheSiteCollection(WebApplication))
                {
                    if (cacheSiteCol == null)
                    {
                        base.ThrowTerminatingError(new InvalidOperationException("The cache site cannot be found."),
                             ErrorCategory.ResourceUnavailable, this);
                    }
                    // Only values above zero pass; 0, -1 and other negative values fall to the
                    // else branch.
                    if (MaxCacheSizeInBytes != -1 && MaxCacheSizeInBytes > 0)
                    {
                        SPQuota quota = cacheSiteCol.Quota;
                        if (quota == default(SPQuota))
                        {
                            // A site collection without a quota gets a fresh SPQuota, which is
                            // assigned back to the site below.
                            quota = new SPQuota();
                        }
                        //if the max size is smaller than the warning value, then the warning value will be too
                        if (quota.StorageWarningLevel >= MaxCacheSizeInBytes)
                        {
                            quota.StorageWarningLevel = (MaxCacheSizeInBytes * 8) / 10;
                        }
                        quota.StorageMaximumLevel = MaxCacheSizeInBytes;
                        // The warning level is set to four fifths of the maximum using integer
                        // division; for example, 1000 bytes gives 800, and 7 bytes gives 56 / 10 =
                        // 5.
                        quota.StorageWarningLevel = (MaxCacheSizeInBytes * 8) / 10;
                        cacheSiteCol.Quota = quota;
                    }
                    else
                    {
                        base.ThrowTerminatingError(new InvalidOperationException("The value of MaxCacheSizeInBytes property is invalid(must be greater than 0)."),
                            ErrorCategory.ResourceUnavailable, this);
                    }
                     // Written once the quota has been assigned; the message uses DisplayName,
                     // while ShouldProcess was given Name.
                     base.WriteResult("Set max cache size to " + MaxCacheSizeInBytes.ToString() + " bytes successfully(" +
                         WebApplication.DisplayName + ").");
                }
            }
        }
    }
}
