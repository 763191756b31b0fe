/*
 * A SharePoint timer job that, on each run, visits every content web application in the farm and
 * then the central administration web application, asking WebAppCacheMangaer whether a cache site
 * collection is needed in each. Where one is needed it is created. Otherwise, if the check set the
 * cache close timer job flag, that job is registered for the application. Both passes take the
 * same steps. A single try block wraps them and logs any failure, so an exception in one web
 * application ends the rest of that run.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Security.Principal;
using Evviria.WebReader.Common;
using System.Diagnostics;
using Evviria.WebReader.Intergration.Sharepoint.TimerJob;

namespace WebAppCacheTimerJob
{
    /// <summary>
    /// This job defintion is used to create and manage the cache site collection.
    /// </summary>
    public class WebAppCacheCreateTimerJob : SPJobDefinition
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public WebAppCacheCreateTimerJob()
        {
        }

        /// <summary>
        /// Constructor which takes the service and the server.
        /// </summary>
        public WebAppCacheCreateTimerJob(String jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
            //Job title.
            Title = jobName;
        }

        /// <summary>
        /// Constructor which takes the web application as the contexnt.
        /// </summary>
        public WebAppCacheCreateTimerJob(String jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.None)
        {
            //Job title.
            Title = jobName;
        }

        /// <summary>
        /// The job runs across the whole farm, and the content database id that SharePoint passes
        /// plays no part in which web applications are checked.
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            //Get the job name.
            String jobName = WebAppCacheMangaer.GetCreateJobName();
           
            try
            {
                //Return the webappCollecton
                SPWebApplicationCollection appCollection = SPWebService.ContentService.WebApplications;
                // A null collection skips only the content pass; the administration web
                // application is still checked below.
                if (appCollection != null)
                {
                    TimerJobContext.Logger.Info("Begin to check cache site in each web application.");
                    //Foreach web app in collection
                    foreach (SPWebApplication webApp in appCollection)
                    {
                        // Reset for each web application because CacheSiteCreateNeeded returns it
                        // through ref as a second result.
                        bool bCacheCloseTimerJobExist = false;
                        //Trace
                        TimerJobContext.Logger.Info("Begin to check cache site in web application:" + webApp.DisplayName);
                        //Check cache site creation needed or not.
                        bool bNeedCreateCacheSite = WebAppCacheMangaer.CacheSiteCreateNeeded(webApp,ref bCacheCloseTimerJobExist);
                        // Creating a site and registering the close job never happen together; the
                        // close job is registered only when no site is created and the ref flag is
                        // set.
                        if (bNeedCreateCacheSite)
                        {
                            //Trace.
                            TimerJobContext.Logger.Info("Begin to create cache site in web application:" + webApp.DisplayName);
                            //Create cache site collection.
                            WebAppCacheMangaer.CreateCacheSiteCollection(webApp);
                        }
                        else
                        {
                            if (bCacheCloseTimerJobExist)
                            {
                                WebAppCacheMangaer.RegisterCacheCloseTimerJob(webApp);
                            }
                        }
                    }
                }
                else
                {
                    //Trace
                    TimerJobContext.Logger.Warn("Cannot get web application collection.");
                }

                //Check in admin site.
                SPAdministrationWebApplication adminWebApp = SPAdministrationWebApplication.GetInstanceLocalToFarm(SPFarm.Local);
                // Central administration is held by a separate SharePoint service from
                // ContentService.WebApplications, so it gets its own pass with the same steps.
                if (adminWebApp != null)
                {
                    // Starts false for the same reason as in the loop above, before
                    // CacheSiteCreateNeeded sets it.
                    bool bCacheCloseTimerJobExist = false;
                    //Trace
                    TimerJobContext.Logger.Info("Begin to check cache site in administrator web application:" + adminWebApp.DisplayName);
                    //Check cache site creation needed or not.
                    bool bNeedCreateCacheSite = WebAppCacheMangaer.CacheSiteCreateNeeded(adminWebApp, ref bCacheCloseTimerJobExist);
                    if (bNeedCreateCacheSite)
                    {
                        //Trace.
                        TimerJobContext.Logger.Info("Begin to create cache site in administrator web application:" + adminWebApp.DisplayName);
                        //Create cache site collection.
                        WebAppCacheMangaer.CreateCacheSiteCollection(adminWebApp);
                    }
                    else
                    {
                        if (bCacheCloseTimerJobExist)
                        {
                            WebAppCacheMangaer.RegisterCacheCloseTimerJob(adminWebApp);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and swallowed, so the run ends normally for the timer
                // service; web applications after the failing one are not checked until the next
                // run.
                TimerJobContext.Logger.Error("Unexpected exception while running cache creation timer job.", ex);
            }
        }
    }
}
