using System;
using System.IO;
using System.Diagnostics;

namespace Evviria.ComAdmin.Test
{
    class Program
    {
        /// <summary>
        /// Braced GUID strings for the application and the two components, plus the application's
        /// name; every lookup, create and delete below passes them unchanged.
        /// </summary>
        public static string EvviriaWebReaderAppID = "{013AA024-81A7-4A05-A6D4-02791CD6A292}";
        public static string EvviriaWebReaderAppName = "EvviriaWebReaderApp";
        public static string PDF2ImgCompCLSID = "{D017DC69-1B40-4FE1-AF68-361F627B0140}";
        public static string PDFFormWidgenCompCLSID = "{7D0D40D6-F769-4D28-BCAF-1F8304A46457}";

        /// <summary>
        /// Process exit codes returned by Main: 0 on success, 2 for a bad mode argument, and 3 when
        /// upgrade or uninstall throws.
        /// </summary>
        public static readonly int ERROR_SUCCESS = 0;
        public static readonly int ERROR_NOARGS = 1;
        public static readonly int ERROR_ARGS_INVALID = 2;
        public static readonly int ERROR_EXCEPTION = 3;

        /// <summary>
        /// Mode numbers accepted as the first argument; Main's range check assumes they run
        /// contiguously from Upgrade to CheckStatus.
        /// </summary>
        public const int Upgrade = 0;
        public const int Uninstall = 1;
        public const int CheckStatus = 2;

        /// <summary>
        /// Removes whichever parts are present and returns quietly if the application is absent.
        /// Components are looked up through evviriaApp, so they are deleted before the application
        /// itself; exceptions propagate to the caller.
        /// </summary>
        public static void UninstallEvviriaComponents(string ServerIP)
        {
            ComApplication evviriaApp = null;
            if (!ComApplication.IsExistApplication(ServerIP, EvviriaWebReaderAppID, EvviriaWebReaderAppName, out evviriaApp))
            {
                return;
            }

            ComComponent evviriaConversionComponent = null;
            if (ComComponent.IsExistComponent(evviriaApp, PDF2ImgCompCLSID, out evviriaConversionComponent))
            {
                evviriaConversionComponent.Delete();
            }

            ComComponent evviriaFormgenComponent = null;
            if (ComComponent.IsExistComponent(evviriaApp, PDFFormWidgenCompCLSID, out evviriaFormgenComponent))
            {
                evviriaFormgenComponent.Delete();
            }

            evviriaApp.Delete();
        }

        /// <summary>
        /// Returns true only when the application and both components exist, and ErrMsg receives a
        /// message describing the outcome on every path. Checks stop at the first missing item, in
        /// the order application, conversion component, form component. Any exception becomes a
        /// false result whose message carries the stack trace.
        /// </summary>
        public static bool CheckEvviriaComponents(string ServerIP, ref string ErrMsg)
        {
            try
            {
                ComApplication evviriaApp = null;
                string dllpath = "";
                string version = "";
                if (!ComApplication.IsExistApplication(ServerIP, EvviriaWebReaderAppID, EvviriaWebReaderAppName, out evviriaApp))
                {
                    ErrMsg = "The Evviria PDF conversion components are not installed.";
                    return false;
                }

                ComComponent evviriaConversionComponent = null;
                if (!ComComponent.IsExistComponent(evviriaApp, PDF2ImgCompCLSID, out evviriaConversionComponent))
                {
                    ErrMsg = "The Evviria PDF conversion component(PDF to Image) is not installed.";
                    return false;
                }

                ComComponent evviriaFormgenComponent = null;
                if (!ComComponent.IsExistComponent(evviriaApp, PDFFormWidgenCompCLSID, out evviriaFormgenComponent))
                {
                    ErrMsg = "The Evviria PDF conversion component(Form) is not installed.";
                    return false;
                }

                dllpath = evviriaConversionComponent.RetriveDLLPath();
                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(dllpath);
                version = versionInfo.FileVersion.Replace(",", ".");

                ErrMsg = "The Evviria PDF conversion components have been installed already" +
                    " (version: " + version + ").";
                return true;
            }
            catch (Exception e)
            {
                ErrMsg = "Unexpected exception while checking Evviria PDF conversion components. " + e.Message + "\n" + e.StackTrace;
                return false;
            }
        }

        /// <summary>
        /// Reinstalls from scratch: the uninstall runs first, so each upgrade replaces any earlier
        /// registration with one pointing at the freshly copied DLLs.
        /// </summary>
        public static void UpgradeEvviriaComponents(string ServerIP)
        {
            UninstallEvviriaComponents(ServerIP);
            // 32-bit Windows has no ProgramFiles(x86): its 32-bit programs go in ProgramFiles.
            string foxitwebreaderpath = Environment.GetEnvironmentVariable("ProgramFiles(x86)") ?? Environment.GetEnvironmentVariable("ProgramFiles");

            // Adds a separator only when one is missing, e.g. "C:\Program Files (x86)" becomes
            // "C:\Program Files (x86)/" before the folder and application ID are appended.
            if (!foxitwebreaderpath.EndsWith(@"/") && !foxitwebreaderpath.EndsWith(@"\"))
            {
                foxitwebreaderpath += "/";
            }
            foxitwebreaderpath = foxitwebreaderpath + @"COMPlus Applications/" + EvviriaWebReaderAppID;
            string foxitwebreaderdll = foxitwebreaderpath + @"\IFX_PDFToImage.dll";
            string foxitformgendll = foxitwebreaderpath + @"\FormWidgetGen.dll";

            try
            {
                if (!Directory.Exists(foxitwebreaderpath))
                {
                    Directory.CreateDirectory(foxitwebreaderpath);
                }
                // The sources are relative to the current working directory, so the tool must run
                // from a folder whose parent holds both DLLs; existing copies are overwritten.
                File.Copy(@"..\IFX_PDFToImage.dll", foxitwebreaderdll, true);
                File.Copy(@"..\FormWidgetGen.dll", foxitformgendll, true);

                ComApplication evviriaApp = null;
                // Create is reached when the earlier uninstall removed the application or it never
                // existed.
                if (!ComApplication.IsExistApplication(ServerIP, EvviriaWebReaderAppID, EvviriaWebReaderAppName, out evviriaApp))
                {
                    evviriaApp = ComApplication.Create(ServerIP, EvviriaWebReaderAppID, EvviriaWebReaderAppName, @"Evviria Web Reader Com Services");
                }

                ComComponent evviriaConversionComponent = null;
                // Both branches end with a new component created against the copied DLL and saved;
                // an existing one is deleted first rather than reused.
                if (!ComComponent.IsExistComponent(evviriaApp, PDF2ImgCompCLSID, out evviriaConversionComponent))
                {
                    evviriaConversionComponent = ComComponent.Create(evviriaApp, PDF2ImgCompCLSID, foxitwebreaderdll);
                    evviriaConversionComponent.Save();
                }
                else
                {
                    evviriaConversionComponent.Delete();
                    evviriaConversionComponent = ComComponent.Create(evviriaApp, PDF2ImgCompCLSID, foxitwebreaderdll);
                    evviriaConversionComponent.Save();
                }

                ComComponent evviriaFormgenComponent = null;
                // Same delete-then-recreate handling as the conversion component, but pointing at
                // the form DLL.
                if (!ComComponent.IsExistComponent(evviriaApp, PDFFormWidgenCompCLSID, out evviriaFormgenComponent))
                {
                    evviriaFormgenComponent = ComComponent.Create(evviriaApp, PDFFormWidgenCompCLSID, foxitformgendll);
                    evviriaFormgenComponent.Save();
                }
                else
                {
                    evviriaFormgenComponent.Delete();
                    evviriaFormgenComponent = ComComponent.Create(evviriaApp, PDFFormWidgenCompCLSID, foxitformgendll);
                    evviriaFormgenComponent.Save();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        static int Main(string[] args)
        {
            // With no arguments the mode defaults to Upgrade; only args[0] is read, and any
            // further arguments are ignored.
            int argstate = Upgrade;
            if (args.Length != 0)
            {
                // A non-integer such as "x" or an out-of-range number such as 3 exits with
                // ERROR_ARGS_INVALID before any work is done.
                if (int.TryParse(args[0], out argstate))
                {
                    if (argstate < Upgrade || argstate > CheckStatus)
                    {
                        return ERROR_ARGS_INVALID;
                    }
                }
                else
                {
                    return ERROR_ARGS_INVALID;
                }
            }

            switch (argstate)
            {
                case Upgrade:
                    // Upgrade and uninstall failures are printed to the console and turned into
                    // ERROR_EXCEPTION instead of ending the process with an unhandled exception.
                    try
                    {
                        Program.UpgradeEvviriaComponents("127.0.0.1");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + "\n" + e.StackTrace);
                        return ERROR_EXCEPTION;
                    }
                    break;
                case Uninstall:
                    try
                    {
                        Program.UninstallEvviriaComponents("127.0.0.1");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.Message + "\n" + e.StackTrace);
                        return ERROR_EXCEPTION;
                    }
                    break;
                case CheckStatus:
                    // Check mode prints the message from CheckEvviriaComponents whatever the
                    // result, and exits with 0 or -1 rather than the ERROR_ codes.
                    string StrErrMsg = "";
                    bool Ret = Program.CheckEvviriaComponents("127.0.0.1", ref StrErrMsg);
                    Console.WriteLine(StrErrMsg);
                    if (Ret)
                    {
                        return 0;
                    }
                    else
                    {
                        return -1;
                    }
                default:
                    return ERROR_ARGS_INVALID;
            }

            // Reached only after an upgrade or uninstall that did not throw.
            return ERROR_SUCCESS;
        }
    }
}
