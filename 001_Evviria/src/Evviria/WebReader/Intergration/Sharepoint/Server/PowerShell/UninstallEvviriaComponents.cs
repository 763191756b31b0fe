/*
 * Two farm-administrator PowerShell cmdlets, Install-SPEvviriaComs and Uninstall-SPEvviriaComs,
 * both call ComInstaller.InstallCom: install passes "0" and uninstall passes "1". Each first
 * requires the local farm. It then writes success as a result, turns a false return into a warning
 * that carries the installer's message, and turns any exception into a terminating error that
 * wraps it.
 */
using System;
using System.Management.Automation;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.PowerShell;
using Microsoft.SharePoint.Upgrade;
using DalvaNia.TimerJob;

namespace Evviria.WebReader.Intergration.Sharepoint.Server.PowerShell
{
    #region // Uninstall Evviria pdf convert services.
    [Cmdlet(VerbsLifecycle.Uninstall, "SPEvviriaComs", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    internal sealed class UninstallEvviriaComponents : SPCmdlet
    {
        protected override void InternalProcessRecord()
        {
            SPFarm currentFarm = SPFarm.Local;
            // The farm check sits outside the try, so its terminating error reaches the host as it
            // is and is not rewrapped by the catch below.
            if (null == currentFarm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }

            try
            {
                string message = "";
                // The installer fills the message through the ref parameter, and it is shown only
                // when the call returns false.
                bool bret = ComInstaller.InstallCom("1", ref message);
                if (bret == true)
                {
                    WriteResult("Uninstall Evviria PDF conversion components successfully.");
                }
                else
                {
                    WriteWarning(message);
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(new InvalidOperationException("Uninstall Evviria PDF conversion components failed.", e), ErrorCategory.InvalidResult, this);
            }
        }
    }
    #endregion

    #region // Install Evviria pdf convert services.

    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    [Cmdlet(VerbsLifecycle.Install, "SPEvviriaComs", SupportsShouldProcess = true)]
    internal sealed class InstallEvviriaComponents : SPCmdlet
    {
        protected override void InternalProcessRecord()
        {
            SPFarm currentFarm = SPFarm.Local;
            if (null == currentFarm)
            {
                ThrowTerminatingError(new InvalidOperationException("The local farm is not accessible."), ErrorCategory.ResourceUnavailable, this);
            }

            try
            {
                string message = "";
                // Same flow as the uninstall cmdlet; only the "0" argument and the output texts
                // differ.
                bool bret = ComInstaller.InstallCom("0", ref message);
                if (bret == true)
                {
                    WriteResult("Install Evviria PDF conversion components successfully.");
                }
                else
                {
                    WriteWarning(message);
                }
            }
            catch (Exception e)
            {
                ThrowTerminatingError(new InvalidOperationException("Install Evviria PDF conversion components failed.", e), ErrorCategory.InvalidResult, this);
            }
        }
    }
    #endregion
}
