// Stands in for SharePoint 2010's management-shell base classes (SPCmdlet, pipe binds) and for the
// SharePoint verbs the jobs need: Enable-SPFeature, Disable-SPFeature, Start-SPTimerJob.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Management.Automation;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.PowerShell
{
    /// <summary>
    /// Nothing in this stub reads SPCmdletAttribute, so a cmdlet here runs without checking that
    /// the local farm exists or that the user is a farm administrator; SharePoint's cmdlet base
    /// enforces both flags.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SPCmdletAttribute : Attribute
    {
        public bool RequireLocalFarmExist { get; set; }
        public bool RequireUserFarmAdmin { get; set; }
    }

    public abstract class SPCmdlet : PSCmdlet
    {
        /// <summary>Thrown by SkipProcessCurrentRecord; ends the record without an error.</summary>
        private sealed class SkipRecordException : Exception
        {
        }

        protected abstract void InternalProcessRecord();

        protected override void ProcessRecord()
        {
            try
            {
                InternalProcessRecord();
            }
            catch (SkipRecordException)
            {
            }
        }

        public void ThrowTerminatingError(Exception exception, ErrorCategory category, object target)
        {
            ThrowTerminatingError(new ErrorRecord(exception, exception.GetType().FullName, category, target));
        }

        public void WriteError(Exception exception, ErrorCategory category, object target)
        {
            WriteError(new ErrorRecord(exception, exception.GetType().FullName, category, target));
        }

        public void WriteResult(object sendToPipeline)
        {
            WriteObject(sendToPipeline);
        }

        protected void SkipProcessCurrentRecord()
        {
            throw new SkipRecordException();
        }
    }

    /// <summary>An application pool given by name or id.</summary>
    [TypeConverter(typeof(SPIisWebServiceApplicationPoolPipeBindConverter))]
    public sealed class SPIisWebServiceApplicationPoolPipeBind
    {
        private readonly string _identity;
        private readonly SPIisWebServiceApplicationPool _pool;

        public SPIisWebServiceApplicationPoolPipeBind(string identity)
        {
            _identity = identity;
        }

        public SPIisWebServiceApplicationPoolPipeBind(SPIisWebServiceApplicationPool instance)
        {
            _pool = instance;
        }

        /// <summary>The pool; null when the farm has none of that name or id.</summary>
        public SPIisWebServiceApplicationPool Read()
        {
            if ((object)_pool != null)
            {
                return _pool;
            }
            Guid id;
            return Guid.TryParse(_identity, out id)
                ? SPFarm.Local.GetObject(id) as SPIisWebServiceApplicationPool
                : SPIisWebServiceApplicationPool.GetInstance(SPFarm.Local, _identity);
        }
    }

    /// <summary>A service application given by name or id.</summary>
    [TypeConverter(typeof(SPServiceApplicationPipeBindConverter))]
    public sealed class SPServiceApplicationPipeBind
    {
        private readonly string _identity;
        private readonly SPServiceApplication _application;

        public SPServiceApplicationPipeBind(string identity)
        {
            _identity = identity;
        }

        public SPServiceApplicationPipeBind(SPServiceApplication instance)
        {
            _application = instance;
        }

        /// <summary>The application; null when the farm has none of that name or id.</summary>
        public SPServiceApplication Read()
        {
            if ((object)_application != null)
            {
                return _application;
            }
            Guid id;
            bool byId = Guid.TryParse(_identity, out id);
            return SPFarm.Local.Services.SelectMany(s => s.Applications)
                .FirstOrDefault(a => byId ? a.Id == id : string.Equals(a.Name, _identity, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal sealed class SPIisWebServiceApplicationPoolPipeBindConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || sourceType == typeof(SPIisWebServiceApplicationPool);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            SPIisWebServiceApplicationPool pool = value as SPIisWebServiceApplicationPool;
            return (object)pool != null ? new SPIisWebServiceApplicationPoolPipeBind(pool) : new SPIisWebServiceApplicationPoolPipeBind((string)value);
        }
    }

    internal sealed class SPServiceApplicationPipeBindConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || typeof(SPServiceApplication).IsAssignableFrom(sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            SPServiceApplication application = value as SPServiceApplication;
            return (object)application != null ? new SPServiceApplicationPipeBind(application) : new SPServiceApplicationPipeBind((string)value);
        }
    }

    /// <summary>Enable-SPFeature -Identity &lt;feature folder name or id&gt; [-Force]: activates a farm feature and runs its receiver's FeatureActivated.</summary>
    [Cmdlet(VerbsLifecycle.Enable, "SPFeature", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    public sealed class EnableSPFeature : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public string Identity { get; set; }

        /// <summary>
        /// Force is a plain bool here, so it must be given a value, as in -Force:$true;
        /// SharePoint's Force is a SwitchParameter, where -Force alone is enough.
        /// </summary>
        [Parameter]
        public bool Force { get; set; }

        protected override void InternalProcessRecord()
        {
            SPFeatureDefinitionFile definition = SPFeatureDefinitionFile.Find(Identity);
            if (definition == null)
            {
                ThrowTerminatingError(new InvalidOperationException("Failed to find a feature with identity '" + Identity + "' in " + Utilities.SPUtility.GetGenericSetupPath("TEMPLATE\\FEATURES") + "."), ErrorCategory.InvalidArgument, this);
            }
            SPFarm farm = SPFarm.Local;
            if (farm.IsFeatureActive(definition.Id) && !Force)
            {
                ThrowTerminatingError(new InvalidOperationException("Feature '" + definition.Folder + "' (ID " + definition.Id + ") is already activated at scope 'Farm'."), ErrorCategory.ResourceExists, this);
            }
            if (ShouldProcess(definition.Folder))
            {
                SPFeatureReceiver receiver = definition.CreateReceiver();
                farm.SetFeatureActive(definition.Id, true);
                try
                {
                    if (receiver != null)
                    {
                        receiver.FeatureActivated(new SPFeatureReceiverProperties(new SPFeature(definition.Id, farm)));
                    }
                }
                catch (Exception ex)
                {
                    SPFarm.Local.SetFeatureActive(definition.Id, false);
                    ThrowTerminatingError(ex, ErrorCategory.InvalidResult, this);
                }
            }
        }
    }

    /// <summary>Disable-SPFeature -Identity &lt;feature folder name or id&gt;: runs the receiver's FeatureDeactivating, then deactivates the feature.</summary>
    [Cmdlet(VerbsLifecycle.Disable, "SPFeature", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    public sealed class DisableSPFeature : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public string Identity { get; set; }

        protected override void InternalProcessRecord()
        {
            SPFeatureDefinitionFile definition = SPFeatureDefinitionFile.Find(Identity);
            if (definition == null)
            {
                ThrowTerminatingError(new InvalidOperationException("Failed to find a feature with identity '" + Identity + "'."), ErrorCategory.InvalidArgument, this);
            }
            SPFarm farm = SPFarm.Local;
            if (!farm.IsFeatureActive(definition.Id))
            {
                ThrowTerminatingError(new InvalidOperationException("Feature '" + definition.Folder + "' (ID " + definition.Id + ") is not activated at this scope."), ErrorCategory.InvalidOperation, this);
            }
            if (ShouldProcess(definition.Folder))
            {
                SPFeatureReceiver receiver = definition.CreateReceiver();
                if (receiver != null)
                {
                    receiver.FeatureDeactivating(new SPFeatureReceiverProperties(new SPFeature(definition.Id, farm)));
                }
                SPFarm.Local.SetFeatureActive(definition.Id, false);
            }
        }
    }

    /// <summary>Start-SPTimerJob -Identity &lt;job name or id&gt;: runs the job (every job of that name) now, in this process.</summary>
    [Cmdlet(VerbsLifecycle.Start, "SPTimerJob", SupportsShouldProcess = true)]
    [SPCmdlet(RequireLocalFarmExist = true, RequireUserFarmAdmin = true)]
    public sealed class StartSPTimerJob : SPCmdlet
    {
        [Parameter(Mandatory = true, Position = 0, ValueFromPipeline = true)]
        [ValidateNotNullOrEmpty]
        public string Identity { get; set; }

        protected override void InternalProcessRecord()
        {
            Guid id;
            bool byId = Guid.TryParse(Identity, out id);
            SPJobDefinition[] jobs = FarmStore.All().OfType<SPJobDefinition>()
                .Where(j => byId ? j.Id == id : string.Equals(j.Name, Identity, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (jobs.Length == 0)
            {
                ThrowTerminatingError(new InvalidOperationException("Cannot find an SPTimerJob object with Id or Name: " + Identity + "."), ErrorCategory.InvalidArgument, this);
            }
            foreach (SPJobDefinition job in jobs)
            {
                if (!ShouldProcess(job.DisplayName))
                {
                    continue;
                }
                try
                {
                    // The job runs at once and synchronously in the calling process; SharePoint's
                    // Start-SPTimerJob only asks the timer service to run the job, and the call
                    // returns before the job finishes.
                    job.Execute(Guid.Empty);
                    // A one-time job is removed once it has run.
                    if (job.Schedule is SPOneTimeSchedule && (object)FarmStore.Get(job.Id) != null)
                    {
                        job.Delete();
                    }
                }
                catch (Exception ex)
                {
                    WriteError(ex, ErrorCategory.InvalidResult, job);
                }
            }
        }
    }
}
