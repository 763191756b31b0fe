/*
 * Runs the COM+ setup program's entry point inside the test process, once per call, and checks its
 * exit codes, console output and the applications and components it leaves in the catalog. Each
 * test gets a fresh temporary root holding BIN with the two engine DLLs, a catalog file and a
 * Program Files folder, all pointed to by environment variables and the working directory. The
 * constructor must run before any call to Run, and Dispose undoes the working directory and
 * deletes the root. The "Environment" collection keeps these tests from running alongside others
 * that change the same process-wide state.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Evviria.ComAdmin;
using Xunit;

namespace Evviria.Tests.ComAdmin
{
    /// <summary>
    /// Runs EvviriaComSetup.exe's Main as ComInstaller does: from BIN\EvviriaCom with the engine
    /// DLLs one folder up, against a catalog file of its own.
    /// </summary>
    [Collection("Environment")]
    public class ComSetupTests : IDisposable
    {
        /// <summary>
        /// A new random folder per test instance, so no two tests share a catalog or copied files.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "comsetup-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Captured by the field initializer, which runs before the constructor moves the working
        /// directory into _root.
        /// </summary>
        private readonly string _oldDirectory = Environment.CurrentDirectory;

        public ComSetupTests()
        {
            string bin = Path.Combine(_root, "BIN");
            Directory.CreateDirectory(Path.Combine(bin, "EvviriaCom"));
            // The DLLs land in BIN while the working directory is BIN\EvviriaCom, so the program
            // finds them one folder up.
            foreach (string dll in new[] { "IFX_PDFToImage.dll", "FormWidgetGen.dll" })
            {
                // Read and written whole: Mono's File.Copy can stall on an assembly this process maps.
                File.WriteAllBytes(Path.Combine(bin, dll), File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll)));
            }
            // The catalog and the 32-bit Program Files folder both point into _root, so an install
            // writes nothing outside it.
            Environment.SetEnvironmentVariable("COMADMIN_CATALOG", Path.Combine(_root, "catalog.xml"));
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", Path.Combine(_root, "Program Files (x86)"));
            Environment.CurrentDirectory = Path.Combine(bin, "EvviriaCom");
        }

        public void Dispose()
        {
            // Restored first because the working directory lies inside _root, which is deleted
            // next.
            Environment.CurrentDirectory = _oldDirectory;
            Directory.Delete(_root, true);
        }

        private static int Run(params string[] args)
        {
            // Main is called through reflection in this process, so its catalog changes show at
            // once in ComApplication queries here.
            MethodInfo main = typeof(ComApplication).Assembly.EntryPoint;
            return (int)main.Invoke(null, new object[] { args });
        }

        private static string RunCheck(out int exitCode)
        {
            TextWriter old = Console.Out;
            var output = new StringWriter();
            // Console.Out is swapped so the check's printed report can be returned; the finally
            // block puts it back even if Main throws.
            Console.SetOut(output);
            try
            {
                // Argument "2" is the check mode, whose report and exit code the tests below read.
                exitCode = Run("2");
            }
            finally
            {
                Console.SetOut(old);
            }
            return output.ToString();
        }

        [Fact]
        public void InstallCheckAndUninstall()
        {
            int code;
            // On an empty catalog, the check reports "not installed" and exits with -1.
            Assert.Contains("not installed", RunCheck(out code));
            Assert.Equal(-1, code);

            Assert.Equal(0, Run("0"));
            Assert.Contains("installed already (version: 1.0.0.0)", RunCheck(out code));
            Assert.Equal(0, code);
            // Install copies the engine DLLs into a folder named by this GUID under COMPlus
            // Applications.
            string copied = Path.Combine(_root, "Program Files (x86)", "COMPlus Applications", "{013AA024-81A7-4A05-A6D4-02791CD6A292}");
            Assert.True(File.Exists(Path.Combine(copied, "IFX_PDFToImage.dll")));

            // A second upgrade rebuilds the same application rather than adding one.
            Assert.Equal(0, Run());
            Assert.Single(ComApplication.QueryApplications());

            // Argument "1" uninstalls, after which the catalog holds no application.
            Assert.Equal(0, Run("1"));
            Assert.Contains("are not installed", RunCheck(out code));
            Assert.Empty(ComApplication.QueryApplications());
        }

        [Fact]
        public void UpgradeWithoutThe32BitProgramFilesVariableInstallsUnderProgramFiles()
        {
            Assert.Equal(0, Run("0"));
            // 32-bit Windows defines only ProgramFiles.
            Environment.SetEnvironmentVariable("ProgramFiles(x86)", null);
            // With ProgramFiles(x86) removed, the copy goes under ProgramFiles instead.
            Environment.SetEnvironmentVariable("ProgramFiles", Path.Combine(_root, "Program Files"));
            try
            {
                Assert.Equal(0, Run("0"));
                Assert.True(File.Exists(Path.Combine(_root, "Program Files", "COMPlus Applications", "{013AA024-81A7-4A05-A6D4-02791CD6A292}", "IFX_PDFToImage.dll")));
                int code;
                Assert.Contains("installed already", RunCheck(out code));
            }
            finally
            {
                // Cleared even when an assert fails, so later tests start without it; the
                // constructor sets ProgramFiles(x86) again.
                Environment.SetEnvironmentVariable("ProgramFiles", null);
            }
        }

        [Fact]
        public void ApplicationsAreDeletedFromAQueryOrByNameAlone()
        {
            Assert.Equal(0, Run("0"));
            ComApplication.QueryApplications().Single().Delete();
            Assert.Empty(ComApplication.QueryApplications());

            Assert.Equal(0, Run("0"));
            // A delete by name alone, with no query result in hand, also removes the application.
            ComApplication.Delete("127.0.0.1", null, "EvviriaWebReaderApp");
            Assert.Empty(ComApplication.QueryApplications());
        }

        [Fact]
        public void InvalidArgumentsExitWithTwo()
        {
            // Neither an out-of-range mode ("7") nor a non-number ("x") is accepted; both exit
            // with 2.
            Assert.Equal(2, Run("7"));
            Assert.Equal(2, Run("x"));
        }

        [Fact]
        public void ComponentsAreMatchedByClsidAndMissingOnesIgnoredOnDelete()
        {
            Assert.Equal(0, Run("0"));
            ComApplication app;
            Assert.True(ComApplication.IsExistApplication("127.0.0.1", "{013AA024-81A7-4A05-A6D4-02791CD6A292}", "EvviriaWebReaderApp", out app));
            // A matching GUID is not enough: the name must match too, while a null GUID matches by
            // name alone.
            Assert.False(ComApplication.IsExistApplication("127.0.0.1", "{013AA024-81A7-4A05-A6D4-02791CD6A292}", "OtherName", out app));
            Assert.True(ComApplication.IsExistApplication("127.0.0.1", null, "EvviriaWebReaderApp", out app));

            ComComponent component;
            Assert.False(ComComponent.IsExistComponent(app, "{d017dc69-1b40-4fe1-af68-361f627b0140}", out component));
            // Deleting a GUID that is not in the application neither throws nor changes the two
            // components.
            ComComponent.Delete(app, "{00000000-0000-0000-0000-000000000001}");
            Assert.Equal(2, ComComponent.QueryComponents(app).Count);

            // Once this component is gone, the check names it ("Form") and exits with -1 again.
            ComComponent.Delete(app, "{7D0D40D6-F769-4D28-BCAF-1F8304A46457}");
            int code;
            Assert.Contains("component(Form) is not installed", RunCheck(out code));
            Assert.Equal(-1, code);
        }
    }
}
