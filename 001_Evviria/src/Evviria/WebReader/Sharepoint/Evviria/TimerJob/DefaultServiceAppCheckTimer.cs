/*
 * A SharePoint timer job that tries to create the default service application each time it runs.
 * When ServiceAppHelper.CreateDefaultServiceApplication returns true, the job replaces its own
 * schedule with a one-time schedule dated one day earlier and saves itself. When the call throws,
 * the message is written to the SharePoint log and the schedule is left unchanged.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Intergration.Sharepoint.Helper;


#region Evviria.TimerJob
namespace Evviria.WebReader.Sharepoint.Evviria.TimerJob
{
    public class DefaultServiceAppCheckTimer : SPJobDefinition
    {
        public static readonly string JOB_NAME_CHECKAPP = "EvviriaCheckDefaultAppJob";

        /// <summary>
        /// Parameterless constructor needed by SharePoint to rebuild the persisted job object.
        /// </summary>
        public DefaultServiceAppCheckTimer()
        { }
        public DefaultServiceAppCheckTimer(SPService service, SPServer server, SPJobLockType targetType)
            : base(JOB_NAME_CHECKAPP, service, server, targetType)
        {
            Title = JOB_NAME_CHECKAPP;
        }

        /// <summary>
        /// Web-application-scoped job with no server and lock type None, titled with the shared job
        /// name.
        /// </summary>
        public DefaultServiceAppCheckTimer(SPWebApplication webApplication)
            : base(JOB_NAME_CHECKAPP, webApplication, null, SPJobLockType.None)
        {
            Title = JOB_NAME_CHECKAPP;
        }
        public override void Execute(Guid contentDbId)
        {
            try
            {
                if (ServiceAppHelper.CreateDefaultServiceApplication())
                {
                    // The one-time time is set one day before now, which moves the job off its
                    // previous recurring schedule.
                    SPOneTimeSchedule schedule = new SPOneTimeSchedule(DateTime.Now.AddDays(-1));
                    this.Schedule = schedule;
                    this.Update();
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so Update is never reached and the
                // current schedule stays in place.
                SharepointHelper.LogToSharepoint("EvviriaCheckDefaultAppJob", TraceSeverity.High, EventSeverity.Error, "Create default service application failed:" + ex.Message);
            }
        }
    }
}
#endregion
