// Stands in for SharePoint 2010's timer job definitions and schedules. Jobs are persisted like any
// farm object; Start-SPTimerJob (Microsoft.SharePoint.PowerShell) runs one now, in-process. The farm
// has one server, so a job's server and lock type are not kept.
using System;
using System.Globalization;

namespace Microsoft.SharePoint.Administration
{
    public enum SPJobLockType
    {
        None,
        ContentDatabase,
        Job
    }

    /// <summary>
    /// A schedule here holds only its settings and a ToString, and computes no next run time,
    /// unlike SharePoint's SPSchedule, which has NextOccurrence.
    /// </summary>
    [Serializable]
    public abstract class SPSchedule
    {
    }

    [Serializable]
    public sealed class SPOneTimeSchedule : SPSchedule
    {
        public SPOneTimeSchedule()
        {
        }

        public SPOneTimeSchedule(DateTime time)
        {
            Time = time;
        }

        public DateTime Time { get; set; }

        public override string ToString()
        {
            return "once at " + Time.ToString("u", CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public sealed class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int EndHour { get; set; }

        public override string ToString()
        {
            return "daily between " + BeginHour + ":00 and " + EndHour + ":00";
        }
    }

    [Serializable]
    public sealed class SPMinuteSchedule : SPSchedule
    {
        public int Interval { get; set; }

        public override string ToString()
        {
            return "every " + Interval + " minutes";
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        [Persisted]
        internal string m_title;
        [Persisted]
        internal SPSchedule m_schedule;

        public SPJobDefinition()
        {
        }

        /// <summary>
        /// The server and lockType arguments are dropped, unlike SharePoint, whose job definition
        /// keeps them as its Server and LockType.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service)
        {
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication)
        {
        }

        public string Title
        {
            get { return m_title ?? Name; }
            set { m_title = value; }
        }

        public override string DisplayName
        {
            get { return Title; }
        }

        public virtual string Description
        {
            get { return string.Empty; }
        }

        public SPSchedule Schedule
        {
            get { return m_schedule; }
            set { m_schedule = value; }
        }

        public virtual void Execute(Guid targetInstanceId)
        {
        }
    }

    public class SPAdministrationServiceJobDefinition : SPJobDefinition
    {
        public SPAdministrationServiceJobDefinition()
        {
        }

        public SPAdministrationServiceJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service, server, lockType)
        {
        }
    }

    /// <summary>A one-time job "job-service-instance-&lt;id&gt;" that provisions or unprovisions an instance on its server, then goes away.</summary>
    public sealed class SPServiceInstanceJobDefinition : SPAdministrationServiceJobDefinition
    {
        [Persisted]
        internal Guid m_instanceId;
        [Persisted]
        internal bool m_provision;

        public SPServiceInstanceJobDefinition()
        {
        }

        public SPServiceInstanceJobDefinition(SPServiceInstance serviceInstance, bool provisioning)
            : base(string.Format(CultureInfo.InvariantCulture, "job-service-instance-{0}", serviceInstance.Id),
                SPFarm.Local.TimerService, serviceInstance.Server, SPJobLockType.None)
        {
            m_instanceId = serviceInstance.Id;
            m_provision = provisioning;
        }

        public override void Execute(Guid targetInstanceId)
        {
            SPServiceInstance instance = FarmStore.Get(m_instanceId) as SPServiceInstance;
            if ((object)instance != null)
            {
                if (m_provision)
                {
                    instance.Provision();
                }
                else
                {
                    instance.Unprovision();
                }
            }
            Delete();
        }
    }
}
