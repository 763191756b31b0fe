using System;
using System.IO;
using Microsoft.SharePoint.Utilities;

namespace Evviria.Tests.Farm
{
    /// <summary>Runs a cmdlet through the management shell's Main, as a farm administrator types it.</summary>
    internal sealed class Shell
    {
        public int Code;
        public string Out;
        public string Error;

        public static Shell Run(params string[] args)
        {
            // The shell reads the cmdlet registration from the hive; point it at the one the stand-in found.
            Environment.SetEnvironmentVariable("SHAREPOINT_HIVE", SPUtility.GetGenericSetupPath(string.Empty));
            TextWriter oldOut = Console.Out, oldError = Console.Error;
            StringWriter output = new StringWriter(), error = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                int code = SPShell.Program.Main(args);
                return new Shell { Code = code, Out = output.ToString(), Error = error.ToString() };
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
        }
    }
}
