/*
 * Exercises the conversion service's installation on the test farm: installing and uninstalling
 * the PDF conversion components, the timer job that runs that setup, the installer feature that
 * provisions the service and its related objects, and the New- cmdlets that create them by hand.
 * Nearly every step goes through Shell.Run, which calls the shell's Main in process and captures
 * its exit code, output and error; the test then reads farm objects back to check what the cmdlet
 * left. Tests that enable the feature disable it in finally and then assert that deactivation
 * removed the service objects, so the shared farm is left without them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Evviria.WebReader.Sharepoint.Evviria.TimerJob;
using DalvaNia.TimerJob;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using WebAppCacheTimerJob;
using Xunit;

namespace Evviria.Tests.Farm
{
    /// <summary>
    /// The components and the conversion service installed on the farm through the management
    /// shell's cmdlets and the installer feature (issue 5).
    /// </summary>
    [Collection("Environment")]
    public class ConversionServiceTests
    {
        /// <summary>
        /// Use sets the farm folder's environment variables; one test also calls it again to undo
        /// its own change to ProgramFiles(x86).
        /// </summary>
        public ConversionServiceTests()
        {
            TestFarm.Use();
        }

        /// <summary>
        /// Read from the farm on each access, so it is null once deactivation has removed the
        /// service.
        /// </summary>
        private static ConversionService Service
        {
            get { return SPFarm.Local.Services.GetValue<ConversionService>(); }
        }

        private static ConversionServiceProxy FarmProxy
        {
            get { return SPFarm.Local.ServiceProxies.GetValue<ConversionServiceProxy>(); }
        }

        [Fact]
        public void ComponentsInstallTestAndUninstall()
        {
            // Install, Test and Uninstall run in that order against this run's farm folder.
            Shell run = Shell.Run("Install-SPEvviriaComs");
            Assert.Equal("Install Evviria PDF conversion components successfully.", run.Out.Trim());
            run = Shell.Run("Test-SPEvviriaComs");
            Assert.Equal(0, run.Code);
            Assert.Contains("installed already (version: 1.0.0.0)", run.Out);
            // A clean install leaves the Test output free of the warning prefix.
            Assert.DoesNotContain("WARNING", run.Out);

            Assert.Equal("Uninstall Evviria PDF conversion components successfully.", Shell.Run("Uninstall-SPEvviriaComs").Out.Trim());
            // The check's non-zero exit becomes a warning carrying the setup's output.
            run = Shell.Run("Test-SPEvviriaComs");
            Assert.Contains("WARNING: ", run.Out);
            Assert.Contains("not installed", run.Out);
        }

        [Fact]
        public void ComSetupJobFailsWhenTheSetupFails()
        {
            // A file stands where the components' folder goes, so the setup can't copy them.
            string file = Path.Combine(TestFarm.Folder, "ProgramFilesFile");
            // In a fresh run the farm folder may not exist yet, and the file needs its parent.
            Directory.CreateDirectory(TestFarm.Folder);
            File.WriteAllText(file, "");
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", file);
            try
            {
                // Execute is called directly rather than through Start-SPTimerJob, so the setup's
                // failure reaches the test as a thrown SPException.
                Assert.Throws<SPException>(() => new ComSetupJobDefination(SPServer.Local, true).Execute(Guid.Empty));
            }
            finally
            {
                // Use resets ProgramFiles(x86) to the farm folder's ProgramFiles so later tests
                // install normally.
                TestFarm.Use();
            }
        }

        [Fact]
        public void InstallerFeatureProvisionsTheServiceAndDeactivationRemovesIt()
        {
            Assert.Equal(0, Shell.Run("Enable-SPFeature", "EvviriaWebReaderServiceInstaller").Code);
            try
            {
                // Read back from the farm folder, as a later shell run sees it.
                Assert.Equal(SPObjectStatus.Online, Service.Status);
                // The feature leaves all five objects Online: the service, this server's instance,
                // the application, the farm proxy and the application proxy; the proxy also sits
                // in the default group, where the cache site's create job looks for it.
                ConversionServiceInstance instance = SPServer.Local.ServiceInstances.GetValue<ConversionServiceInstance>();
                Assert.Equal(SPObjectStatus.Online, instance.Status);
                ConversionServiceApplication app = Service.Applications.GetValue<ConversionServiceApplication>();
                Assert.Equal("Evviria PDF Conversion Service", app.Name);
                Assert.Equal(SPObjectStatus.Online, app.Status);
                // The application's endpoint ends in the service's .svc path.
                Assert.EndsWith("/EvviriaWebReaderService/EvviriaWebReaderService.svc", app.Uri.AbsolutePath);
                Assert.Equal(SPObjectStatus.Online, FarmProxy.Status);
                ConversionServiceApplicationProxy proxy = FarmProxy.ApplicationProxies.GetValue<ConversionServiceApplicationProxy>();
                Assert.Equal("Evviria PDF Conversion Service Proxy", proxy.Name);
                Assert.Equal(SPObjectStatus.Online, proxy.Status);
                Assert.Contains(proxy, SPServiceApplicationProxyGroup.Default.Proxies);

                // A shell of its own finds the instance the feature left.
                var shell = Process.Start(new ProcessStartInfo("mono", "\"" + SPUtility.GetGenericSetupPath("BIN\\SPShell.exe") + "\" New-EvviriaConversionServiceInstance")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                });
                // A separate mono process, rather than Shell.Run, shows the instance was saved to
                // the farm folder and is not only held in this process; output is read to the end
                // before WaitForExit.
                string output = shell.StandardOutput.ReadToEnd();
                shell.WaitForExit();
                // Creating an instance where one exists is refused with this message on standard
                // output.
                Assert.Equal("The Evviria PDF conversion service instance is already exist in local server.", output.Trim());

                // The farm's jobs: the cache site create job, the default application check job, and
                // this server's components install job, which installs them when run.
                Assert.NotNull(SPFarm.Local.TimerService.JobDefinitions.GetValue<WebAppCacheCreateTimerJob>(WebAppCacheMangaer.GetCreateJobName()));
                Assert.NotNull(SPFarm.Local.TimerService.JobDefinitions.GetValue<DefaultServiceAppCheckTimer>(DefaultServiceAppCheckTimer.JOB_NAME_CHECKAPP));
                // True selects the name of this server's install job; false, used after
                // deactivation, selects the uninstall job's.
                Assert.Equal(0, Shell.Run("Start-SPTimerJob", ComSetupJobDefination.GetTimerJobName(SPServer.Local, true)).Code);
                Assert.Contains("installed already (version: 1.0.0.0)", Shell.Run("Test-SPEvviriaComs").Out);
            }
            finally
            {
                // Disabled in finally so the feature does not stay active for later tests even
                // when an assertion fails.
                Assert.Equal(0, Shell.Run("Disable-SPFeature", "EvviriaWebReaderServiceInstaller").Code);
            }
            // Deactivation removes both farm jobs by name, so the indexer finds nothing.
            Assert.Null(SPFarm.Local.TimerService.JobDefinitions[WebAppCacheMangaer.GetCreateJobName()]);
            Assert.Null(SPFarm.Local.TimerService.JobDefinitions[DefaultServiceAppCheckTimer.JOB_NAME_CHECKAPP]);
            // Deactivation schedules the uninstall on each server.
            Assert.Equal(0, Shell.Run("Start-SPTimerJob", ComSetupJobDefination.GetTimerJobName(SPServer.Local, false)).Code);
            Assert.Contains("not installed", Shell.Run("Test-SPEvviriaComs").Out);
            // After the uninstall job runs, the service, the farm proxy, the instance, every
            // conversion application and the default group's proxy are all gone.
            Assert.Null(Service);
            Assert.Null(FarmProxy);
            Assert.Null(SPServer.Local.ServiceInstances.GetValue<ConversionServiceInstance>());
            Assert.Empty(SPFarm.Local.Services.SelectMany(s => s.Applications).OfType<ConversionServiceApplication>());
            Assert.False(SPServiceApplicationProxyGroup.Default.ContainsType(typeof(ConversionServiceApplicationProxy)));
        }

        [Fact]
        public void NewCmdletsNeedTheServiceAndItsProxy()
        {
            // Without the feature, each New- cmdlet reports what it needs first: the service for
            // the instance and the application, the farm proxy for the application proxy.
            Assert.Contains("The Evviria conversion service can not be found.", Shell.Run("New-EvviriaConversionServiceInstance").Error);
            Assert.Contains("The Evviria conversion service can not be found.",
                Shell.Run("New-EvviriaConversionServiceApplication", "-Name", "Evviria", "-ApplicationPool", "SharePoint Web Services System").Error);
            Assert.Contains("The Evviria PDF conversion service proxy can not be found.",
                Shell.Run("New-EvviriaConversionServiceApplicationProxy", "-Name", "Evviria", "-ServiceApplication", "Evviria").Error);
        }

        [Fact]
        public void NewCmdletsCreateByHandAndRefuseWhatExists()
        {
            Assert.Equal(0, Shell.Run("Enable-SPFeature", "EvviriaWebReaderServiceInstaller").Code);
            try
            {
                // Take away what the feature made beside the service and its farm proxy.
                FarmProxy.ApplicationProxies.GetValue<ConversionServiceApplicationProxy>().Delete();
                Service.Applications.GetValue<ConversionServiceApplication>().Delete();
                SPServer.Local.ServiceInstances.GetValue<ConversionServiceInstance>().Delete();

                // -Provision $true makes the cmdlet also start the instance, which prints a second
                // line; output is split on newlines and each line trimmed, so line endings do not
                // matter.
                Shell run = Shell.Run("New-EvviriaConversionServiceInstance", "-Provision", "$true");
                Assert.Equal(new[] { "Create Evviria PDF conversion service instance successfully.", "Start Evviria PDF conversion service instance successfully." },
                    run.Out.Trim().Split('\n').Select(l => l.Trim()));
                Assert.Equal(SPObjectStatus.Online, SPServer.Local.ServiceInstances.GetValue<ConversionServiceInstance>().Status);
                // Here the name and application pool are passed by position instead of through
                // named parameters.
                run = Shell.Run("New-EvviriaConversionServiceApplication", "Evviria Manual", "Evviria PDF Web Reader Application Pool");
                Assert.Equal(0, run.Code);
                ConversionServiceApplication app = Service.Applications.GetValue<ConversionServiceApplication>();
                Assert.Equal("Evviria Manual", app.Name);
                Assert.Equal(SPObjectStatus.Online, app.Status);
                Assert.Equal(0, Shell.Run("New-EvviriaConversionServiceApplicationProxy", "-Name", "Evviria Manual Proxy", "-ServiceApplication", "Evviria Manual").Code);
                ConversionServiceApplicationProxy proxy = FarmProxy.ApplicationProxies.GetValue<ConversionServiceApplicationProxy>();
                Assert.Equal("Evviria Manual Proxy", proxy.Name);
                Assert.Contains(proxy, SPServiceApplicationProxyGroup.Default.Proxies);

                // A second application or a second application proxy is refused while one exists,
                // and the counts show nothing was added.
                run = Shell.Run("New-EvviriaConversionServiceApplication", "Evviria Second", "Evviria PDF Web Reader Application Pool");
                Assert.Contains("The Evviria PDF conversion Service application is already exists.", run.Error);
                Assert.Equal(1, Service.Applications.Count);
                run = Shell.Run("New-EvviriaConversionServiceApplicationProxy", "-Name", "Evviria Second Proxy", "-ServiceApplication", "Evviria Manual");
                Assert.Contains("The Evviria PDF conversion service application proxy is already exists.", run.Error);
                Assert.Equal(1, FarmProxy.ApplicationProxies.Count);
            }
            finally
            {
                Assert.Equal(0, Shell.Run("Disable-SPFeature", "EvviriaWebReaderServiceInstaller").Code);
            }
            // Deactivation also removes the hand-made objects, leaving neither the service nor the
            // farm proxy.
            Assert.Null(Service);
            Assert.Null(FarmProxy);
        }
    }
}
