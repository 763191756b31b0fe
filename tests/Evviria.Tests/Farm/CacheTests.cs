/*
 * Exercises the per-web-application cache site on a test farm: the create timer job that makes it,
 * the cmdlets that read and set its expiration period and maximum size, the expiration job that
 * prunes it, and the store provider that adds and reads cached items. The constructor calls
 * TestFarm.Use before any farm object is read, so every test works on this run's farm folder. Most
 * tests run the create job first, because the provider and the cmdlets need the cache site to
 * exist. Helpers read data back two ways: through the provider (Read) and straight from the cache
 * library (Manifest), so assertions see both the provider's answer and what is stored. All tests
 * share one farm, so the first test checks for a site another test may already have made, and
 * tests that change settings put them back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Evviria.WebReader.Intergration.Sharepoint;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using WebAppCacheTimerJob;
using Xunit;

namespace Evviria.Tests.Farm
{
    /// <summary>
    /// The cache site of a web application: its create and expiration jobs, its cmdlets and the
    /// cache store the reader uses (issue 8).
    /// </summary>
    [Collection("Environment")]
    public class CacheTests
    {
        /// <summary>
        /// The first web application of the content service; every test works on it and on its
        /// cache site.
        /// </summary>
        private readonly SPWebApplication _app;
        private readonly string _url;

        public CacheTests()
        {
            TestFarm.Use();
            // Use must come before this read so the content service is loaded from this run's farm
            // folder.
            _app = SPWebService.ContentService.WebApplications.First();
            _url = _app.Url.ToString();
        }

        /// <summary>
        /// Looked up on each access by matching the server-relative URL the manager derives for the
        /// app, so it yields null while no such site exists.
        /// </summary>
        private SPSite CacheSite
        {
            get { return _app.Sites.FirstOrDefault(s => s.ServerRelativeUrl == WebAppCacheMangaer.GetCacheUrlFromWebApp(_app)); }
        }

        /// <summary>
        /// Runs the create job that the installer feature registers, the way Start-SPTimerJob runs
        /// it, with or without the conversion proxy in the default group.
        /// </summary>
        private static void RunCreateJob(bool withConversionProxy)
        {
            // Activating the installer feature registers the create job that Start-SPTimerJob
            // looks up by name below; a non-zero code fails the test before the job runs.
            Assert.Equal(0, Shell.Run("Enable-SPFeature", "EvviriaWebReaderServiceInstaller").Code);
            try
            {
                // Deleting the conversion application proxy takes it out of the default proxy
                // group, the case in which the create job makes no site.
                if (!withConversionProxy)
                {
                    SPFarm.Local.ServiceProxies.GetValue<ConversionServiceProxy>().ApplicationProxies.GetValue<ConversionServiceApplicationProxy>().Delete();
                }
                Assert.Equal(0, Shell.Run("Start-SPTimerJob", WebAppCacheMangaer.GetCreateJobName()).Code);
            }
            finally
            {
                // Deactivated in finally so a failed assertion still leaves the feature off for
                // the next test; its exit code is not checked here.
                Shell.Run("Disable-SPFeature", "EvviriaWebReaderServiceInstaller");
            }
        }

        /// <summary>
        /// Each call gets fresh random name and version strings, so one test's cached items never
        /// meet another's; the IDs are those of the root site collection and its root web.
        /// </summary>
        private SharepointDocument NewDocument()
        {
            SPSite site = _app.Sites["/"];
            return new SharepointDocument("doc-" + Guid.NewGuid().ToString("N"), site.ID, site.RootWeb.ID, Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// Returns the cached bytes decoded as UTF-8, or null when ReadCachedData returns false;
        /// exists and created are passed by ref and ignored.
        /// </summary>
        private static string Read(SharepointCacheStoreProvider provider, SharepointDocument doc, string queryString)
        {
            bool exists = false;
            DateTime created = DateTime.MinValue;
            MemoryStream data = new MemoryStream();
            return provider.ReadCachedData(provider.GetCachedItem(doc, queryString), data, ref exists, ref created)
                ? Encoding.UTF8.GetString(data.ToArray()) : null;
        }

        /// <summary>
        /// Probes every date folder at the top of the cache library for the document's version
        /// folder and takes the first manifest that exists, or null when none does; this is how
        /// tests see that a folder was removed.
        /// </summary>
        private static SPListItem Manifest(SharepointDocument doc)
        {
            using (SPSite cacheSite = SharepointCacheStoreProvider.GetCacheSite(new SPSite(doc.SiteID)))
            {
                // cache/<date>/<version>/mainfest
                SPFile file = WebAppCacheMangaer.GetCacheDocLibList(cacheSite).RootFolder.SubFolders
                    .Select(date => cacheSite.RootWeb.GetFile(date.Url + "/" + doc.Version + "/mainfest")).FirstOrDefault(f => f.Exists);
                // Item is taken inside the using block, before the cache site is disposed.
                return file == null ? null : file.Item;
            }
        }

        /// <summary>
        /// With the proxy present the site gets a quota of 1024 × 1024 × 1024 × 100 = 107374182400
        /// bytes, a period of 30, an indexed QueryString field in the cache list and one expiration
        /// job.
        /// </summary>
        [Fact]
        public void CreateJobMakesTheCacheSiteWhenTheProxyGroupHoldsTheConversionProxy()
        {
            // Another test of this run may have made the site already.
            if (CacheSite == null)
            {
                // Without the conversion proxy in the web application's group, no site is made.
                RunCreateJob(false);
                Assert.Null(CacheSite);
                // A missing site is reported on standard error, not as a thrown exception in the
                // test.
                Assert.Contains("The cache site cannot be found.", Shell.Run("Get-SPEvviriaWebReaderCacheSite", "-WebApplicationURL", _url).Error);
            }
            RunCreateJob(true);

            Assert.Equal("/sites/EvviriaWebReaderCache", CacheSite.ServerRelativeUrl);
            Assert.Equal(1024L * 1024L * 1024L * 100L, CacheSite.Quota.StorageMaximumLevel);
            SPWeb web = CacheSite.RootWeb;
            Assert.Equal("30", web.AllProperties[WebAppCacheMangaer.WebAppServiceCacheExpirationPeriod].ToString());
            Assert.True(web.Lists["cache"].Fields["QueryString"].Indexed);
            // Single holds after however many create-job runs the shared farm has seen, so
            // repeated runs do not add expiration jobs.
            Assert.Single(_app.JobDefinitions.OfType<WebAppCacheExpirationTimerJob>());
            Shell run = Shell.Run("Get-SPEvviriaWebReaderCacheSite", "-WebApplicationURL", _url);
            // The cmdlet prints the site object's text form.
            Assert.Equal("SPSite Url=" + CacheSite.Url, run.Out.Trim());
            // An unknown web application URL gets its own error, different from the missing-site
            // message.
            Assert.Contains("The specified web application can not be found.", Shell.Run("Get-SPEvviriaWebReaderCacheSite", "-WebApplicationURL", "http://localhost:1/").Error);
        }

        /// <summary>
        /// Each setter is checked through its getter and through the site itself; both values are
        /// put back at the end, 30 and the create job's quota, so later tests see the defaults.
        /// </summary>
        [Fact]
        public void CmdletsReadAndSetTheExpirationPeriodAndTheMaximumSize()
        {
            RunCreateJob(true);
            Assert.Equal("Set CacheExpirationPeriodInDays to 7 successfully(" + _app.DisplayName + ").", Shell.Run("Set-SPEvviriaWebReaderCacheExpiration", _url, "7").Out.Trim());
            Assert.Equal("The expiration period in days is:7", Shell.Run("Get-SPEvviriaWebReaderCacheExpiration", _url).Out.Trim());
            // The manager's own change of the period is the one the cmdlet and the expiration job read.
            WebAppCacheMangaer.ChangeExpirationPeriod(CacheSite, 12);
            Assert.Equal("The expiration period in days is:12", Shell.Run("Get-SPEvviriaWebReaderCacheExpiration", _url).Out.Trim());
            // A period of 0 is refused on standard error, with nothing on standard output.
            Shell run = Shell.Run("Set-SPEvviriaWebReaderCacheExpiration", _url, "0");
            Assert.Contains("The value of CacheExpirationPeriodInDays property must greater than 0(>0).", run.Error);
            Assert.Equal(string.Empty, run.Out);
            Assert.Equal(0, Shell.Run("Set-SPEvviriaWebReaderCacheExpiration", _url, "30").Code);

            Assert.Equal("Set max cache size to 1000000 bytes successfully(" + _app.DisplayName + ").", Shell.Run("Set-SPEvviriaWebReaderCacheMaxSize", _url, "1000000").Out.Trim());
            Assert.Equal("The max size of the cache in bytes is:1000000", Shell.Run("Get-SPEvviriaWebReaderCacheMaxSize", _url).Out.Trim());
            // Setting the maximum also sets the warning level: 800000 for a maximum of 1000000,
            // four fifths of it.
            Assert.Equal(800000, CacheSite.Quota.StorageWarningLevel);
            // Zero and negative sizes are both refused, and the check after the loop shows the
            // maximum kept 1000000.
            foreach (string size in new[] { "0", "-1" })
            {
                Assert.Contains("The value of MaxCacheSizeInBytes property is invalid(must be greater than 0).", Shell.Run("Set-SPEvviriaWebReaderCacheMaxSize", _url, size).Error);
            }
            Assert.Equal(1000000, CacheSite.Quota.StorageMaximumLevel);
            // 107374182400 is the quota the create job set, restored for later tests.
            Assert.Equal(0, Shell.Run("Set-SPEvviriaWebReaderCacheMaxSize", _url, "107374182400").Code);
        }

        [Fact]
        public void ItemsAddedComeBackByDocumentAndQueryString()
        {
            RunCreateJob(true);
            var provider = new SharepointCacheStoreProvider();
            SharepointDocument doc = NewDocument(), other = NewDocument();
            // A non-null result means the item was stored; the manifest item also gives the
            // document the folder a batch writes into.
            Assert.NotNull(provider.AddItemToCache(doc, "mainfest", Encoding.UTF8.GetBytes("{pages:2}")));
            Assert.NotNull(provider.AddItemToCache(doc, "page=1", Encoding.UTF8.GetBytes("one")));
            Assert.NotNull(provider.AddItemToCache(other, "page=1", Encoding.UTF8.GetBytes("other")));

            // A batch goes to the folder of the document's manifest.
            bool folderExists = false;
            // False does not ask for a folder to be made, so the call only finds the manifest's
            // folder and reports through folderExists that it did.
            object batch = provider.BeginBatchInsert(doc, false, ref folderExists);
            Assert.True(folderExists);
            // Items added with the batch object go into that folder, which the check through the
            // manifest's parent folder confirms after EndBatchInsert.
            provider.AddItemToCache(doc, doc.Version + "_1.png", Encoding.UTF8.GetBytes("png"), batch);
            provider.EndBatchInsert(batch);
            Assert.True(Manifest(doc).File.ParentFolder.Files[doc.Version + "_1.png"].Exists);

            // Reads are keyed by document and query string together: page=1 yields each document's
            // own data, and a key never added yields null.
            Assert.Equal("{pages:2}", Read(provider, doc, "mainfest"));
            Assert.Equal("one", Read(provider, doc, "page=1"));
            Assert.Equal("other", Read(provider, other, "page=1"));
            Assert.Equal("png", Read(provider, doc, doc.Version + "_1.png"));
            Assert.Null(Read(provider, doc, "page=2"));
            // Without a manifest a batch neither finds nor makes a folder unless asked to.
            Assert.Null(provider.BeginBatchInsert(other, false, ref folderExists));
            Assert.False(folderExists);
        }

        [Fact]
        public void ExpirationJobDeletesFoldersWhoseManifestWasLastReadLongerAgoThanThePeriod()
        {
            RunCreateJob(true);
            var provider = new SharepointCacheStoreProvider();
            SharepointDocument old = NewDocument(), read = NewDocument(), fresh = NewDocument();
            foreach (SharepointDocument doc in new[] { old, read, fresh })
            {
                provider.AddItemToCache(doc, "mainfest", Encoding.UTF8.GetBytes("{}"));
            }
            foreach (SharepointDocument doc in new[] { old, read })
            {
                SPListItem item = Manifest(doc);
                // Thirty-one days back in UTC is one day past the 30-day period the create job
                // sets; the read below renews only read's manifest, so only old's folder should
                // go.
                item["LastAccessTime"] = DateTime.UtcNow.AddDays(-31);
                item.Update();
            }
            // Reading a manifest renews its last access.
            Assert.Equal("{}", Read(provider, read, "mainfest"));

            Assert.Equal(0, Shell.Run("Start-SPTimerJob", "EvviriaWebReaderCacheExpirationJob").Code);

            Assert.Null(Manifest(old));
            // With the folder gone, the provider also finds nothing for the manifest.
            Assert.Null(Read(provider, old, "mainfest"));
            Assert.NotNull(Manifest(read));
            Assert.NotNull(Manifest(fresh));
        }

        /// <summary>
        /// A 100-byte manifest against a 50-byte maximum keeps storage over the warning level; the
        /// manifest was just written, so its removal can only come from that level, not from its
        /// age.
        /// </summary>
        [Fact]
        public void ExpirationJobHalvesThePeriodWhileStorageStaysOverTheWarningLevel()
        {
            RunCreateJob(true);
            var provider = new SharepointCacheStoreProvider();
            SharepointDocument fresh = NewDocument();
            provider.AddItemToCache(fresh, "mainfest", new byte[100]);
            Assert.Equal(0, Shell.Run("Set-SPEvviriaWebReaderCacheMaxSize", _url, "50").Code);
            try
            {
                Assert.Equal(0, Shell.Run("Start-SPTimerJob", "EvviriaWebReaderCacheExpirationJob").Code);
            }
            finally
            {
                // The maximum is put back in finally so a failed job run does not leave 50 bytes
                // for later tests.
                Shell.Run("Set-SPEvviriaWebReaderCacheMaxSize", _url, "107374182400");
            }
            Assert.Null(Manifest(fresh));
        }

        [Fact]
        public void RemoveCacheDeletesEveryCachedDocument()
        {
            RunCreateJob(true);
            var provider = new SharepointCacheStoreProvider();
            SharepointDocument doc = NewDocument();
            provider.AddItemToCache(doc, "mainfest", Encoding.UTF8.GetBytes("{}"));
            provider.AddItemToCache(doc, "page=1", Encoding.UTF8.GetBytes("one"));

            // The cmdlet clears the web application's whole cache; both the page item and the
            // manifest folder are gone afterwards.
            Assert.Equal("All of the caches have been removed successfully!", Shell.Run("Remove-SPEvviriaWebReaderCache", _url).Out.Trim());
            Assert.Null(Read(provider, doc, "page=1"));
            Assert.Null(Manifest(doc));
        }
    }
}
