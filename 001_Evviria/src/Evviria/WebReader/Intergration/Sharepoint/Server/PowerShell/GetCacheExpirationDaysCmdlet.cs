/*
 * PowerShell cmdlet that reports how many days cached items stay valid for one web application,
 * reading the value from the root web of that application's cache site collection. It first checks
 * the local farm and the WebApplication parameter, then asks WebAppCacheMangaer for the cache site
 * collection, opens its root web and looks up the expiration key in AllProperties. A found value
 * is written as a result line, and a missing key produces an error record instead. The site
 * collection returned by GetCacheSiteCollection is disposed in the finally block, so this cmdlet
 * owns it.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;
using WebAppCacheTimerJob;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    [Cmdlet(VerbsCommon.Get, "SPEvviriaWebReaderCacheExpiration", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    sealed internal class GetCacheExpirationDaysCmdlet : SPCmdlet
    {
        #region private fields
        private SPWebApplication m_WebApplication;
        #endregion

        #region public properties
        

        /// <summary>
        /// Mandatory and bound from the pipeline, so a web application object can be piped in;
        /// ValidateNotNull rejects a null before InternalProcessRecord runs.
        /// </summary>
        [ValidateNotNull]
        [Parameter(Mandatory = true, Position = 1, ValueFromPipeline = true)]
        public SPWebApplication WebApplication
        {
            get { return m_WebApplication; }
            set { m_WebApplication = value; }
        }
        #endregion

        #region override
        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (farm == default(SPFarm))
            {
                base.ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }
            if (null == WebApplication)
            {
                base.ThrowTerminatingError(new InvalidOperationException("The specified web application can not be found."), ErrorCategory.ResourceUnavailable, this);
            }
            SPSite cacheSiteCol = WebAppCacheMangaer.GetCacheSiteCollection(WebApplication);
            if (cacheSiteCol == default(SPSite))
            {
                base.ThrowTerminatingError(new InvalidOperationException("The cache site can not be found."), ErrorCategory.ResourceUnavailable, this);
            }
            try
            {
                // An empty URL opens the root web of the site collection; the using block disposes
                // that web before the finally block disposes the site.
                using (SPWeb rootWeb = cacheSiteCol.OpenWeb(""))
                {
                    if (rootWeb == null)
                    {
                        base.ThrowTerminatingError(new
                            InvalidOperationException("The cache site collection cannot be found.")
                            , ErrorCategory.ResourceUnavailable, this);
                    }
                    if (rootWeb.AllProperties.Contains(WebAppCacheMangaer.WebAppServiceCacheExpirationPeriod))
                    {
                        this.WriteResult("The expiration period in days is:"
                            + rootWeb.AllProperties[WebAppCacheMangaer.WebAppServiceCacheExpirationPeriod]);
                        return;
                    }
                    // Reached only when the key is absent; it is reported through WriteError
                    // rather than as a terminating error.
                    this.WriteError(new InvalidOperationException("The CacheExpirationPeriod property cannot not be found."),
                        ErrorCategory.InvalidArgument, this);
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (cacheSiteCol != default(SPSite))
                {
                    cacheSiteCol.Dispose();
                }
            }
        }
        #endregion
    }
}
