using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Globalization;
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Intergration.Sharepoint.TimerJob;

namespace WebAppCacheTimerJob
{
    /// <summary>
    /// Creates the per-web-application cache site collection, registers its daily expiration job,
    /// and trims cached documents by age and by storage use.
    /// </summary>
    public static class WebAppCacheMangaer
    {
        public static readonly string JOB_NAME_CREATECACHE = "EvviriaWebReaderCacheCreateJob";
        public static readonly string JOB_NAME_CLEARCACHE = "EvviriaWebReaderCacheExpirationJob";
        /// <summary>
        /// Maps a cache site collection ID to its "cache" library ID. These static dictionaries are
        /// shared across calls; the map is read and written by concurrent requests and jobs.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, Guid> _cacheDoclibIds = new ConcurrentDictionary<Guid, Guid>();
        private static readonly Dictionary<Guid, int> _maxItemsPerFolder = new Dictionary<Guid, int>();
        private static readonly DateTimeFormatInfo FolderDateFormatInfo = DateTimeFormatInfo.InvariantInfo;
        private static readonly NumberFormatInfo FolderNumberFormatInfo = NumberFormatInfo.InvariantInfo;
        private const string siteURL = "EvviriaWebReaderCache";
        private const string siteTitle = "EvviriaWebReaderCacheSite";
        private const string siteDescription = "The site used to storage the cache of the evviria web reader";
        private const int nCacheCloseDay = 30;
        public static readonly string WebAppServiceCacheExpirationPeriod = "EvviriaWebReaderCacheExpirationPeriod";

        /// <summary>
        /// Loads the timer job configuration once per AppDomain. Any exception is swallowed, so a
        /// missing or bad timerjob.xml leaves TimerJobContext as it was.
        /// </summary>
        static WebAppCacheMangaer()
        {            
            string configPath = SPUtility.GetGenericSetupPath(@"WebServices\EvviriaWebReaderService\Config\timerjob.xml");
            string[] files = new string[1];
            files[0] = configPath;
            try
            {
                TimerJobContext.InitTimerJobContext(files);
            }
            catch (Exception)
            {
            }

        }

        public static string GetCreateJobName()
        {
            return JOB_NAME_CREATECACHE;
        }


        /// <summary>
        /// Ensures if the cache site need to be created on the specified web application.
        /// </summary>
        /// <param name="webApp">The target web application</param>
        /// <param name="bCacheSiteExsit">If cache site exist</param>
        /// <returns>If a cache site need to be created, return True; otherwise return False.</returns>
        public static bool CacheSiteCreateNeeded(SPWebApplication webApp, ref bool bCacheSiteExsit)
        {
            if (webApp == null)
                return false;
            // A cache site is only needed when the web application's proxy group holds a
            // conversion service proxy. Without one, this returns false and leaves bCacheSiteExsit
            // untouched.
            bool bNeed = webApp.ServiceApplicationProxyGroup.ContainsType(typeof(Evviria.WebReader.Intergration.Sharepoint.Client.ConversionServiceApplicationProxy));
            //If a application proxy for evviria web reader service exist, a site is need to storage cache
            if (!bNeed)
                return bNeed;
            // The site returned here is opened as the system account, so the using block disposes
            // it right after the existence check.
            using (SPSite cacheSite = GetCacheSiteCollection(webApp))
            {
                if (cacheSite != null)
                {
                    bNeed = false;
                    bCacheSiteExsit = true;
                }
            }
            return bNeed;
        }

        /// <summary>
        /// Create a specific site collection on given web application to storage cached document manifest data.
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        public static void CreateCacheSiteCollection(SPWebApplication webApp)
        {
            CreateCacheSiteCollection(webApp, true, null, null, "");
        }

        /// <summary>
        /// When ownerLogin is empty, the Central Administration root site's owner is used, and the
        /// login doubles as the display name. If no owner can be found, the method logs and returns
        /// without creating anything.
        /// </summary>
        public static void CreateCacheSiteCollection(SPWebApplication webApp, bool bReturn, string ownerLogin, string ownerName, string ownerEmail)
        {
            SPSecurity.CodeToRunElevated reopenCacheSite = null;
            SPSecurity.CodeToRunElevated elevatedFunc = null;
            SPSite cacheSite = null;
            string siteUrl = GetCacheUrlFromWebApp(webApp);
            if (string.IsNullOrEmpty(ownerLogin))
            {
                using (SPSiteAdministration site = SearchCentralAdminSite(webApp))
                {
                    if (site != null)
                    {
                        ownerLogin = site.OwnerLoginName;
                        ownerEmail = site.OwnerEmail;
                        ownerName = ownerLogin;
                    }
                }
            }
            if (string.IsNullOrEmpty(ownerLogin))
            {
                TimerJobContext.Logger.Info("Get administrator account information failed.");
                return;
            }
            try
            {
                uint lcid = (uint)SPRegionalSettings.GlobalServerLanguage.LCID;
                // "STS#1" is the blank site template. It gives InitCacheSite an empty root web in
                // which to add the cache library.
                cacheSite = webApp.Sites.Add(siteUrl, siteTitle, siteDescription, lcid, "STS#1", ownerLogin, ownerName, ownerEmail);
                SPQuota quota = new SPQuota();
                // 100 GiB is 107,374,182,400 bytes. With no warning level set, the expiration job
                // starts trimming at 80% of this, which is 85,899,345,920 bytes.
                quota.StorageMaximumLevel = 1024L * 1024L * 1024L * 100L;// 100G
                cacheSite.Quota = quota;
                // The library and the expiration job are set up only after the site is added. If
                // any step throws, the partly built site stays in place, and because
                // CacheSiteCreateNeeded then finds it, nothing will recreate it.
                InitCacheSite(cacheSite);
                RegisterCacheCloseTimerJob(webApp);
            }
            catch (Exception e)
            {
                TimerJobContext.Logger.Error("Unexpected exception while creating cache site.", e);
                if (cacheSite != null)
                    cacheSite.Dispose();
                return;
            }

            if (cacheSite != null)
            {
                SPSite addedSite = cacheSite;
                if (bReturn)
                {
                    if (elevatedFunc == null)
                    {
                        if (reopenCacheSite == null)
                        {
                            reopenCacheSite = delegate()
                            {
                                // Reopens the new site by ID under elevated privileges and
                                // immediately disposes it. This replaces the captured cacheSite
                                // reference; the instance Sites.Add returned is disposed below.
                                cacheSite = new SPSite(cacheSite.ID);
                                if (cacheSite != null)
                                {
                                    cacheSite.Dispose();
                                    cacheSite = null;
                                }
                            };
                        }
                        elevatedFunc = reopenCacheSite;
                    }
                    SPSecurity.RunWithElevatedPrivileges(elevatedFunc);
                }
                addedSite.Dispose();
            }
        }
        /// <summary>
        /// Initialize given site.
        /// </summary>
        /// <param name="site">The site to initialize.</param>
        private static void InitCacheSite(SPSite site)
        {
            using (SPWeb web = site.OpenWeb(""))
            {
                // The library title "cache" is the key later used by GetCacheDocLibList, so the
                // two must stay in sync.
                Guid listid = web.Lists.Add("cache", "", SPListTemplateType.DocumentLibrary);
                SPList doclib = web.Lists[listid];
                SPFieldCollection fields = doclib.Fields;
                fields.Add("DocID", SPFieldType.Text, false);
                fields.Add("QueryString", SPFieldType.Text, false);
                SPField queryStringField = fields["QueryString"];
                // QueryString is indexed so lookups by query string can stay filtered on a library
                // that may hold very many items.
                queryStringField.Indexed = true;
                queryStringField.Update();
                doclib.FieldIndexes.Add(queryStringField);
                fields.Add("LastAccessTime", SPFieldType.DateTime, false);
                fields.Add("IsMainfest", SPFieldType.Boolean, false);
                doclib.Update();
                // Seeds the expiration period (30 days), stored as an invariant-culture string.
                // GetCacheExpirationPeriod parses it back with NumberStyles.None.
                web.AllProperties.Add(WebAppServiceCacheExpirationPeriod, nCacheCloseDay.ToString(CultureInfo.InvariantCulture));
                // Keeps the cache site out of search crawling.
                web.NoCrawl = true; //don't crawl this site;
                web.Update();
            }
        }
        /// <summary>
        /// Regsiter cache close timer job.
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        public static void RegisterCacheCloseTimerJob(SPWebApplication webApp)
        {
            if (webApp != null)
            {
                //Delete the existing job.
                SPJobDefinition job = FindJobByName(webApp.JobDefinitions, JOB_NAME_CLEARCACHE);
                if (job != null)
                {
                    job.Delete();
                }

                WebAppCacheExpirationTimerJob jobCacheExpiration = new WebAppCacheExpirationTimerJob(JOB_NAME_CLEARCACHE, webApp);
                SPDailySchedule cacheExpirationSchedule = new SPDailySchedule();
                // The job runs once a day at some point between 01:00 and 05:00.
                cacheExpirationSchedule.BeginHour = 1;
                cacheExpirationSchedule.EndHour = 5;
                jobCacheExpiration.Schedule = cacheExpirationSchedule;
                jobCacheExpiration.Update();
                TimerJobContext.Logger.Info("Cache expiration timer job has been registered to web application:" + webApp.Name + " .");
            }
        }
        /// <summary>
        /// Search the central admin site on given web application.
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        /// <returns>The admin site if founded, else null.</returns>
        internal static SPSiteAdministration SearchCentralAdminSite(SPWebApplication webApp)
        {
            // The caller must dispose the returned SPSiteAdministration.
            SPAdministrationWebApplication caWebApp = SPAdministrationWebApplication.GetInstanceLocalToFarm(webApp.Farm);
            if (caWebApp == null)
            {
                return null;
            }

            using (SPSite caSite = caWebApp.Sites["/"])
            {
                if (caSite == null)
                {
                    return null;
                }
                return new SPSiteAdministration(caSite.ID);
            }
        }
        /// <summary>
        /// Gets the cache site url form the given web application.
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        /// <returns>The cache site url.</returns>
        public static string GetCacheUrlFromWebApp(SPWebApplication webApp)
        {
            // Example: with a "sites" wildcard prefix, the result is
            // "/sites/EvviriaWebReaderCache".
            string presite = GetPreSiteNameFormWebApp(webApp);
            StringBuilder sb = new StringBuilder();
            sb.Append("/");
            sb.Append(presite);
            sb.Append("/");
            sb.Append(siteURL);
            return sb.ToString();
        }
        /// <summary>
        /// Gets the site collection prefix string;
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        /// <returns>The site collection prefix string.</returns>
        private static string GetPreSiteNameFormWebApp(SPWebApplication webApp)
        {
            string siteName = null;
            foreach (SPPrefix prefix in webApp.Prefixes)
            {
                // The "sites" wildcard prefix wins when present. Otherwise the first wildcard
                // prefix is used, and the result is null if there is none.
                if (prefix.PrefixType == SPPrefixType.WildcardInclusion)
                {
                    if (prefix.Name == "sites")
                        return "sites";
                    else if (siteName == null)
                        siteName = prefix.Name;
                }
            }
            return siteName;
        }
        /// <summary>
        /// Gets given web application's cache site colleciton.
        /// </summary>
        /// <param name="webApp">The target web application.</param>
        /// <returns>The cache site, or null if it does not exist.</returns>
        internal static SPSite GetCacheSiteCollection(SPWebApplication webApp)
        {
            if (webApp == null)
                return null;
            string siteUrl = GetCacheUrlFromWebApp(webApp);
            Guid siteId;
            try
            {
                // Looking up a missing site collection throws, and that exception is treated as
                // "does not exist".
                using (SPSite site = webApp.Sites[siteUrl])
                {
                    siteId = site.ID;
                }
            }
            catch (Exception)
            {
                return null;
            }
            // Opened with the system account token so cache maintenance does not depend on the
            // caller's rights. The caller owns and must dispose the result.
            return new SPSite(siteId, SPUserToken.SystemAccount);
        }
        /// <summary>
        /// Excute the regular cache expiration.
        /// </summary>
        /// <param name="site">The target site collection.</param>
        internal static void ExcuteWebAppExpirationCacheTimerJob(SPSite site)
        {
            int daystoKeep = GetCacheExpirationPeriod(site);
            // With no maximum quota set, the threshold is Int64.MaxValue, so one pass at the
            // configured period is all that runs.
            long lStorageLevel = Int64.MaxValue;
            if (site.Quota.StorageMaximumLevel > 0)
            {
                if (site.Quota.StorageWarningLevel > 0)
                {
                    lStorageLevel = site.Quota.StorageWarningLevel;
                }
                else
                {
                    lStorageLevel = site.Quota.StorageMaximumLevel * 8L / 10L;
                }
            }
            while (true)
            {
                DealTimeOutJob(site, daystoKeep);
                // A period of 0 already deletes everything eligible. Stopping here is what
                // guarantees the loop ends.
                if (daystoKeep == 0)
                    break;
                // A fresh SPSite is opened so Usage.Storage reflects the deletions just made
                // rather than a cached value.
                using (SPSite siteNew = new SPSite(site.ID))
                {

                    if (siteNew.Usage.Storage < lStorageLevel)
                    {
                        break;
                    }
                }
                daystoKeep = daystoKeep / 2;
            }
        }
        /// <summary>
        /// Delete cache item which the expire time is less than now - daysToKeep
        /// </summary>
        /// <param name="site">The target site collection.</param>
        /// <param name="daysToKeep">The max duration to keep the cache item.</param>
        private static void DealTimeOutJob(SPSite site, int daysToKeep)
        {
            // Times are UTC to match the query's DatesInUtc and StorageTZ settings.
            DateTime expireTime = GetCacheUTCNowTime().AddDays(-daysToKeep);
            SPList list = GetCacheDocLibList(site);
            TimerJobContext.Logger.Info("Cache expiration timer job is starting.Cache expiration time:" + expireTime.ToString() + "; daysToKeep(days):" + daysToKeep.ToString());
            DeleteExpirationFoldersAndFiles(site, list, list.RootFolder, expireTime);
        }
        /// <summary>
        /// Faster delete cache item.
        /// </summary>
        /// <param name="web">The web of given cache site.</param>
        /// <param name="list">The cache document library.</param>
        /// <returns>The cache items which deleted failed.</returns>
        public static string DeleteListItemsQuicker(SPWeb web, SPList list)
        {
            StringBuilder errros = new StringBuilder();
            StringBuilder sb = new StringBuilder();
            sb.Append("<Where>");
            sb.Append("<Eq><FieldRef Name='");
            sb.Append("IsMainfest");
            sb.Append("'></FieldRef><Value Type='Boolean'>");
            sb.Append("1");
            sb.Append("</Value></Eq>");
            sb.Append("</Where>");
            // Ordering by LastAccessTime makes the least recently used entries go first, so a
            // partial run removes the oldest data.
            sb.Append("<OrderBy><FieldRef Name=\"");
            sb.Append("LastAccessTime");
            sb.Append("\"  Ascending=\"TRUE\"></FieldRef></OrderBy>");
            SPQuery query = new SPQuery();
            query.Folder = list.RootFolder;
            query.DatesInUtc = true;
            // A recursive scope is needed because manifests sit inside per-document folders, not
            // in the root folder.
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.ViewFields = "<FieldRef Name='LastAccessTime'/>";
            query.Query = sb.ToString();
            SPListItemCollection items = list.GetItems(query);
            if (items.Count > 0)
            {
                foreach (SPListItem item in items)
                {
                    if (item.File != null && item.File.Exists)
                    {
                        try
                        {
                            item.File.ParentFolder.Delete();
                        }
                        catch (Exception e)
                        {
                            TimerJobContext.Logger.Error("Unexpected exception while deleting cache item:" + item.File.Name, e);
                            errros.Append("Delete item " + item.Name + " failed:" + e.Message + "\n" + e.StackTrace);
                            return errros.ToString();
                        }
                    }
                }
            }
            return errros.ToString();
        }
        /// <summary>
        /// Delete all cache items.
        /// </summary>
        /// <param name="site">The target site.</param>
        /// <returns>The cache items which deleted failed.</returns>
        public static string RemoveAllCache(SPSite site)
        {
            SPList list = GetCacheDocLibList(site);
            return DeleteListItemsQuicker(site.RootWeb, list);
        }
        private static void DeleteExpirationFoldersAndFiles(SPSite site, SPList list, SPFolder rootFolder, DateTime expireTime)
        {
            StringBuilder sb = new StringBuilder();
            // Selects manifest items last accessed at or before expireTime. Unlike
            // DeleteListItemsQuicker, a failed delete is logged and the loop carries on.
            sb.Append("<Where><And>");
            sb.Append("<Eq><FieldRef Name='");
            sb.Append("IsMainfest");
            sb.Append("'></FieldRef><Value Type='Boolean'>");
            sb.Append("1");
            sb.Append("</Value></Eq>");
            sb.Append("<Leq><FieldRef Name='");
            sb.Append("LastAccessTime");
            sb.Append("'></FieldRef><Value Type='DateTime' IncludeTimeValue='TRUE' StorageTZ='TRUE'>");
            sb.Append(SPUtility.CreateISO8601DateTimeFromSystemDateTime(expireTime));
            sb.Append("</Value></Leq>");
            sb.Append("</And></Where>");
            sb.Append("<OrderBy><FieldRef Name=\"");
            sb.Append("LastAccessTime");
            sb.Append("\"  Ascending=\"TRUE\"></FieldRef></OrderBy>");
            SPQuery query = new SPQuery();
            query.Folder = rootFolder;
            query.DatesInUtc = true;
            query.ViewAttributes = "Scope=\"Recursive\"";
            query.ViewFields = "<FieldRef Name='LastAccessTime'/>";
            query.Query = sb.ToString();
            SPListItemCollection items = list.GetItems(query);
            if (items.Count > 0)
            {
                foreach (SPListItem item in items)
                {
                    if (item.File != null && item.File.Exists)
                    {
                        try
                        {
                            item.File.ParentFolder.Delete();
                        }
                        catch (Exception e)
                        {
                            TimerJobContext.Logger.Error("Unexpected exception while deleting cache item:" + item.File.Name, e);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Gets the cache UTC time;
        /// </summary>
        /// <returns>The cache UTC time.</returns>
        private static DateTime GetCacheUTCNowTime()
        {
            return DateTime.UtcNow;
        }
        /// <summary>
        /// Gets the cache document library at the given cache site.
        /// </summary>
        /// <param name="site">The target site collection.</param>
        /// <returns>The cache document library.</returns>
        public static SPList GetCacheDocLibList(SPSite site)
        {
            Guid libId;
            // The first lookup is by title and caches the ID. Later lookups go by ID, so renaming
            // the library afterwards does not break them.
            if (!_cacheDoclibIds.TryGetValue(site.ID, out libId))
            {
                SPList cacheDocLibList = site.RootWeb.Lists["cache"];
                _cacheDoclibIds[site.ID] = cacheDocLibList.ID;
                return cacheDocLibList;
            }
            return site.RootWeb.Lists[libId];
        }
        /// <summary>
        /// Change the cache expiration period
        /// </summary>
        /// <param name="site">The target site.</param>
        /// <param name="days">The days to keep cache item.</param>
        public static void ChangeExpirationPeriod(SPSite site, int days)
        {
            if (site == null)
            {
                throw new ArgumentNullException("site");
            }
            using (SPWeb web = site.OpenWeb(""))
            {
                if (web.AllProperties.Contains(WebAppServiceCacheExpirationPeriod))
                {
                    web.AllProperties[WebAppServiceCacheExpirationPeriod] = days.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    web.AllProperties.Add(WebAppServiceCacheExpirationPeriod, days.ToString(CultureInfo.InvariantCulture));
                }
                web.Update();
            }
        }
        /// <summary>
        /// Unregister cache expiration timer job.
        /// </summary>
        /// <param name="webApp">The target wab application.</param>
        public static void UnRegisterExpirationTimerJob(SPWebApplication webApp)
        {
            if (webApp != null)
            {

                SPJobDefinition job = FindJobByName(webApp.JobDefinitions, JOB_NAME_CLEARCACHE);
                if (job == null)
                {
                    return;
                }
                TimerJobContext.Logger.Warn("Cache expiration timer job has been removed:" + job.DisplayName);
                job.Delete();
            }
        }
        /// <summary>
        /// Search the specific job.
        /// </summary>
        /// <param name="jobs">The job definition collection.</param>
        /// <param name="name">The job name.</param>
        /// <returns>The job.</returns>
        internal static SPJobDefinition FindJobByName(SPJobDefinitionCollection jobs, string name)
        {
            // Returns the first job whose name matches exactly, using an ordinal, case-sensitive
            // comparison, or null if none matches.
            foreach (SPJobDefinition job in jobs)
            {
                if (job.Name == name)
                {
                    return job;
                }
            }
            return null;
        }
        /// <summary>
        /// Gets the cache expiration setting.
        /// </summary>
        /// <param name="site">The target cache site.</param>
        /// <returns>The cache expiration setting.</returns>
        private static int GetCacheExpirationPeriod(SPSite site)
        {
            using (SPWeb web = site.OpenWeb(""))
            {
                int days = 0;
                try
                {
                    // NumberStyles.None accepts digits only; a sign, whitespace or invalid text, like
                    // a missing property, which throws on ToString, falls back to 30 days.
                    if (!int.TryParse(web.AllProperties[WebAppServiceCacheExpirationPeriod].ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out days))
                    {
                        days = nCacheCloseDay;
                    }
                }
                catch (Exception e)
                {
                    days = nCacheCloseDay;
                    TimerJobContext.Logger.Error("Unexpected exception while getting cache expiration setting.", e);
                }
                return days;
            }
        }

    }
}
