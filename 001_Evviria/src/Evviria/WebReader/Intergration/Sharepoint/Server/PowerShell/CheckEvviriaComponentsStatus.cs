/*
 * PowerShell cmdlet Test-SPEvviriaComs, limited to farm administrators on a machine that has a
 * local farm. It confirms the farm is reachable, then calls ComInstaller.InstallCom and reports
 * the message that call returns. Success is written as a result and failure as a warning, and any
 * exception becomes a terminating error.
 */
using System;
using System.Management.Automation;
using DalvaNia.TimerJob;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    /// <summary>
    /// Check Evviria components status
    /// </summary>
    [Cmdlet(VerbsDiagnostic.Test, "SPEvviriaComs", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    sealed class CheckEvviriaComponentsStatus : SPCmdlet
    {
        protected override void InternalProcessRecord()
        {
            SPFarm farm = SPFarm.Local;
            if (null == farm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }


            try
            {
                // Starts empty and is filled by InstallCom through the ref parameter, whether the
                // call succeeds or not.
                string msg = "";
                bool success = ComInstaller.InstallCom("2", ref msg);
                if (success)
                {
                    WriteResult(msg);
                }
                else
                {
                    WriteWarning(msg);
                }
            }
            catch (Exception e)
            {
                // Keeps the original exception as the inner exception so its cause stays visible
                // in the error record.
                ThrowTerminatingError(new InvalidOperationException("Check conversion components of Evviria PDF web reader  failed.", e), ErrorCategory.InvalidResult, this);
            }
        }
    }
}
