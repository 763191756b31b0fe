/*
 * A farm-admin PowerShell cmdlet that stores a new cache expiration period, in days, for one web
 * application. It checks the local farm and the web application, then asks ShouldProcess. It finds
 * the application's cache site collection, opens its root web and overwrites the expiration
 * property already stored there, then writes a success line. Each failure ends the cmdlet with a
 * terminating error, and once found, the site collection is disposed in the finally block.
 */
using System;
using System.Management.Automation;
using System.Security;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// Runs only where a local farm exists and the caller is a farm administrator;
    /// SupportsShouldProcess lets -WhatIf and -Confirm skip the write.
    /// </summary>
    [SPCmdletAttribute(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    [Cmdlet(VerbsCommon.Set, "SPEvviriaWebReaderCacheExpiration", SupportsShouldProcess = true)]
    internal sealed class SetCacheExpirationDaysCmdlet : SPCmdlet
    {
       #region Parameters

        private SPWebApplication m_WebApplication;

        /// <summary>
        /// Any int binds here. Zero and negative values pass binding and are rejected inside
        /// InternalProcessRecord instead.
        /// </summary>
        [Parameter(Mandatory = true, Position = 1)]
        [ValidateNotNull]
        public int CacheExpirationPeriodInDays { get; set; }

        /// <summary>
        /// Bound first by position or taken from the pipeline; ValidateNotNull rejects null at
        /// binding, and InternalProcessRecord checks for null again.
        /// </summary>
        [ValidateNotNull]
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        public SPWebApplication WebApplication
        {
            get { return m_WebApplication; }
            set { m_WebApplication = value; }
        }
  
        #endregion

        #region Internal Methods

        /// <summary>
        /// This cmdlet sets how many days the cache of the selected web application is kept. 
        /// </summary>
        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                this.ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }
            if (null == this.WebApplication)
            {
                this.ThrowTerminatingError(new InvalidOperationException("The specified web application can not be found."), ErrorCategory.ResourceUnavailable, this);
            }
            

            if (ShouldProcess(WebApplication.Name))
            {
                // A null result ends the cmdlet just below; a non-null SPSite is disposed in the
                // finally block whether the update succeeds or fails.
                SPSite cacheSiteCollection = WebAppCacheTimerJob.WebAppCacheMangaer.GetCacheSiteCollection(WebApplication);
                if (cacheSiteCollection == null)
                {
                    this.ThrowTerminatingError(new InvalidOperationException("The cache site cannot be found."), ErrorCategory.ResourceUnavailable, this);
                }

                try
                {
                    using (SPWeb spWeb = cacheSiteCollection.OpenWeb("/"))
                    {
                        if (spWeb == null)
                        {
                            this.ThrowTerminatingError(new InvalidOperationException("The cache site collection cannot be found."), ErrorCategory.ResourceUnavailable, this);
                        }
                        if (this.CacheExpirationPeriodInDays > 0)//>0天才去做更新配置操作
                        {
                            // The property must already exist on the root web. This cmdlet only
                            // changes an existing period and does not create one, so a web without
                            // the property ends in an error.
                            if (spWeb.AllProperties.Contains(WebAppCacheTimerJob.WebAppCacheMangaer.WebAppServiceCacheExpirationPeriod))
                            {
                                spWeb.AllProperties[WebAppCacheTimerJob.WebAppCacheMangaer.WebAppServiceCacheExpirationPeriod] = this.CacheExpirationPeriodInDays;
                                // Update persists the changed AllProperties entry; without it the
                                // new value would live only in this SPWeb object.
                                spWeb.Update();
                            }
                            else
                            {
                                this.ThrowTerminatingError(new InvalidOperationException("The CacheExpirationPeriod property cannot not be found."), ErrorCategory.ResourceUnavailable, this);
                            }
                        }
                        else
                        {
                            this.ThrowTerminatingError(new InvalidOperationException("The value of CacheExpirationPeriodInDays property must greater than 0(>0)."), ErrorCategory.ResourceUnavailable, this);
                        }
                    }

                    // Reached only when no terminating error was raised inside the using block;
                    // the catch below passes those errors on to the caller.
                    this.WriteResult("Set CacheExpirationPeriodInDays to " + CacheExpirationPeriodInDays.ToString() + " successfully(" + WebApplication.DisplayName + ").");
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    if (cacheSiteCollection != null)
                    {
                        cacheSiteCollection.Dispose();
                    }
                }
                
            }
        }
        #endregion
    }
}
