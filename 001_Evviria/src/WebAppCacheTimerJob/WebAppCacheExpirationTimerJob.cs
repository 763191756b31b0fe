using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Intergration.Sharepoint.TimerJob;

namespace WebAppCacheTimerJob
{
    /// <summary>
    /// clean the expired temporary data stored in the cache site collection of a web application;
    /// the job deletes itself when the web application has no cache site collection
    /// </summary>
    public class WebAppCacheExpirationTimerJob : SPJobDefinition
    {
        public WebAppCacheExpirationTimerJob()
            : base()
        {
        }

        /// <summary>
        /// The two other constructors pass their arguments to SPJobDefinition unchanged.
        /// </summary>
        public WebAppCacheExpirationTimerJob(String jobName, SPService service,
                                             SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }
        
        public WebAppCacheExpirationTimerJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            Title = jobName;
        }

        /// <summary>
        /// Runs the timer job
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            try
            {
                // The job is bound to a web application; if the parent is anything else, the run
                // does nothing.
                SPWebApplication webApplication = Parent as SPWebApplication;
                if (webApplication == null)
                {
                    return;
                }

                using (SPSite cacheSite = WebAppCacheMangaer.GetCacheSiteCollection(webApplication))
                {
                    if (cacheSite == null)
                    {
                        // With no cache site collection there is nothing to clean, so the job
                        // removes its own definition and will not run again.
                        Delete();
                        return;
                    }

                    // delete cache
                    WebAppCacheMangaer.ExcuteWebAppExpirationCacheTimerJob(cacheSite);
                }
            }
            catch (Exception exp)
            {
                TimerJobContext.Logger.Error("Unexpected exception while running cache expiration timer job.", exp);
            }
        }
    }
}
