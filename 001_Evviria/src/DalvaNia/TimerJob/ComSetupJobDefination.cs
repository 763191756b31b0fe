/*
 * Defines a SharePoint timer job, bound to one server, that runs a COM setup step on that server
 * when executed. The constructor builds the job name from the server name and the install flag,
 * the same string GetTimerJobName returns, so callers can find the existing job for a server and
 * direction. The persisted flag selects the argument passed to ComInstaller.InstallCom: "0" when
 * set, "1" otherwise. A false result is raised as an SPException carrying the installer's error
 * text, and DisplayName follows the same flag.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Navigation;
using System.Globalization;
using DalvaNia;
namespace DalvaNia.TimerJob
{
    public sealed class ComSetupJobDefination : SPAdministrationServiceJobDefinition
    {
        /// <summary>
        /// Marked Persisted so the flag is stored with the job in the farm configuration and
        /// restored when the timer service loads it.
        /// </summary>
        [Persisted]
        private bool m_bInstall;
        /// <summary>
        /// Parameterless constructor that SharePoint persistence needs to rebuild the job; the flag
        /// is then filled from stored state.
        /// </summary>
        public ComSetupJobDefination() { }

        public ComSetupJobDefination(SPServer server, bool bInstall) :
            base(string.Format(CultureInfo.InvariantCulture, "job-evviria-com-install-{0}-{1}", server.Name.ToString(), bInstall.ToString()),
            server.Farm.TimerService, server, SPJobLockType.None)
        {
            m_bInstall = bInstall;
        }

        /// <summary>
        /// Must stay identical to the format in the constructor. For example, a server named WEB1
        /// with bInstall true gives job-evviria-com-install-WEB1-True, because bool.ToString yields
        /// True or False.
        /// </summary>
        public static string GetTimerJobName(SPServer server, bool bInstall)
        {
            return string.Format(CultureInfo.InvariantCulture, "job-evviria-com-install-{0}-{1}", server.Name.ToString(), bInstall.ToString());
        }
        public override void Execute(Guid targetInstanceId)
        {
            try
            {
                string strError = "";
                bool bSuccess;
                if (m_bInstall)
                {
                    bSuccess = ComInstaller.InstallCom("0", ref strError);
                }
                else
                {
                    bSuccess = ComInstaller.InstallCom("1", ref strError);
                }
                // A failed setup fails the job, with the setup's output as the message.
                if (!bSuccess)
                {
                    throw new SPException(strError);
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        public override string Description
        {
            get
            {
                return "EvviriaComSetupJobDescription";
            }
        }

        public override string DisplayName
        {
            get
            {
                return m_bInstall ? "EvviriaComSetup-Install" : "EvviriaComSetup-Uninstall";
            }
        }
    }
}
