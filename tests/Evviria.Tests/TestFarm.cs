using System;
using System.IO;
using Microsoft.SharePoint.Administration;
using WebAppCacheTimerJob;

namespace Evviria.Tests
{
    /// <summary>
    /// Points the SharePoint stand-in at a farm folder of this test run (before any farm object is read). The hive is found from the build output.
    /// </summary>
    public static class TestFarm
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "evviria-tests-" + Guid.NewGuid().ToString("N"));

        public static void Use()
        {
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", Folder);
            Environment.SetEnvironmentVariable("COMADMIN_CATALOG", Path.Combine(Folder, "complus.xml"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(Folder, "ProgramFiles"));
        }

        /// <summary>
        /// Registers the cache site create job, which nothing in the code registers, once; returns
        /// its name for Start-SPTimerJob.
        /// </summary>
        public static string RegisterCacheCreateJob()
        {
            string name = WebAppCacheMangaer.GetCreateJobName();
            if (SPFarm.Local.TimerService.JobDefinitions[name] == null)
            {
                new WebAppCacheCreateTimerJob(name, SPFarm.Local.TimerService, null, SPJobLockType.None).Update();
            }
            return name;
        }
    }
}
