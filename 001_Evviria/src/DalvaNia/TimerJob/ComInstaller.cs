/*
 * Runs the component setup executable from the SharePoint setup folder as a hidden child process,
 * and reports the outcome through the bool result and the errMsg ref parameter. A zero exit code
 * means success. The argument only picks which message goes to the SharePoint log: "0" or "" for
 * install, "1" for uninstall, and the setup's raw output for anything else. The setup gets
 * SetupTimeout (five minutes) and is killed if it overruns; a timeout counts as failure, as do
 * exceptions, which are caught and logged. The process object, when one was started, is disposed
 * in the finally block.
 */
#region using

using System;
using System.Diagnostics;
using System.IO;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Evviria.WebReader.Intergration.Sharepoint.Helper;

#endregion

namespace DalvaNia.TimerJob
{
    public class ComInstaller
    {
        /// <summary>
        /// Milliseconds the setup may run before it is killed.
        /// </summary>
        private const int SetupTimeout = 5 * 60 * 1000;

        /// <summary>
        /// Run the component setup with the given arguments ("0" or "" installs, "1" uninstalls).
        /// </summary>
        /// <param name="commandLine">Arguments passed to the setup.</param>
        /// <param name="errMsg">Output of the setup or the error message.</param>
        /// <returns>True if the setup exited successfully.</returns>
        public static bool InstallCom(string commandLine, ref string errMsg)
        {
            // The folder of this path becomes the working directory, so the setup runs beside its
            // own files.
            string path = SPUtility.GetGenericSetupPath(@"BIN\EvviriaCom\EvviriaComSetup.exe");

            // Cleared first, so a success with "0", "" or "1" hands back an empty message; only
            // other arguments, a non-zero exit and exceptions fill it.
            errMsg = "";
            Process p = null;
            // RedirectStandardOutput is only allowed when UseShellExecute is false, and the
            // redirected output is what feeds errMsg.
            try
            {
                //create process
                p = Process.Start(new ProcessStartInfo()
                {
                    Arguments = commandLine,
                    FileName = path,
                    WorkingDirectory = Path.GetDirectoryName(path),
                    WindowStyle = ProcessWindowStyle.Hidden,       // hide install window,
                    RedirectStandardOutput = true,
                    UseShellExecute = false
                });

                // Process.Start can return null when no new process was started; that case falls
                // through to return false with errMsg empty.
                if (p != null)
                {
                    // The output is read while the setup runs, so that a full pipe can't stall it,
                    // and the setup is given SetupTimeout to exit.
                    var output = p.StandardOutput.ReadToEndAsync();
                    p.WaitForExit(SetupTimeout);//wait for the setup to exit
                    // WaitForExit(int) returns at the timeout without throwing, so HasExited is
                    // what tells a finished setup from one still running.
                    if (p.HasExited)
                    {
                        int exitCode = p.ExitCode;
                        if (exitCode == 0)//setup exited successfully
                        {
                            if (commandLine.Equals("0") || commandLine.Equals(""))
                            {
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Verbose,
                                                 "EvviriaComSetup - Install components successfully.");
                            }
                            else if (commandLine.Equals("1"))
                            {
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Verbose,
                                                 "EvviriaComSetup - Uninstall components successfully.");
                            }
                            else
                            {
                                // For an unrecognised argument the setup's output is returned and
                                // logged even on success; Result blocks until the read of the
                                // output stream completes.
                                errMsg = output.Result;
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Verbose,
                                                 errMsg);
                            }

                            return true;
                        }
                        else
                        {
                            //read error output messge
                            errMsg = output.Result;

                            if (commandLine.Equals("0") || commandLine.Equals(""))
                            {
                                // For example, an install that exits with code 3 logs
                                // "EvviriaComSetup - Install components failed:3,message:"
                                // followed by the output.
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Error, "EvviriaComSetup - Install components failed:" + exitCode.ToString() + ",message:" + errMsg);
                            }
                            else if (commandLine.Equals("1"))
                            {
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Error, "EvviriaComSetup - Uninstall components failed:" + exitCode.ToString() +
                                                                      ",message:" + errMsg);
                            }
                            else
                            {
                                // A failure with any other argument is logged at Verbose severity
                                // with the output only, but the method still returns false.
                                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                                 EventSeverity.Verbose, errMsg);
                            }
                        }
                    }
                    else
                    {
                        // On timeout errMsg stays empty, and the kill is logged both before and
                        // after it happens.
                        SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                     EventSeverity.Error, "EvviriaComSetup - Evviria com setup timeout, try to kill the process.");
                        p.Kill();
                        SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High, EventSeverity.Error, "EvviriaComSetup - Evviria com setup timeout, the process killed.");
                    }
                }

                // Reached when Process.Start returns null, the setup exits with a non-zero code or
                // it is killed.
                return false;
            }
            catch (Exception ex)
            {
                // The stack trace is kept in errMsg as well as in the log entry.
                errMsg = ex.Message + "\n" + ex.StackTrace;
                SharepointHelper.LogToSharepoint("EvviriaComSetup", TraceSeverity.High,
                                 EventSeverity.Verbose,
                                 "EvviriaComSetup - Unexpected exception while installing components."+errMsg);
                return false;
            }
            finally
            {
                if (p != null)
                {
                    p.Dispose();
                }
            }
        }
    }
}
