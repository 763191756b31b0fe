using System;
using System.IO;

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
    }
}
