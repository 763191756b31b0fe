/*
 * Installs and removes a farm-wide conversion service in SharePoint as a feature is turned on or
 * off. On activation, _InitService finds or builds the service, its instances on application
 * servers and its farm proxy, and rolls them back if any later step fails. The local instance is
 * then provisioned if a default service application could be made, and _RegisterTimerJobs adds two
 * recurring jobs and a one-time component install job per server. Deactivation reverses this in
 * order: instances, application proxies, the proxy, service applications and the service, then the
 * timer jobs, ending with a component uninstall job per server. Any exception thrown by
 * _InitService stops activation, while most other failures are only logged.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using System.Linq;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using System.Threading;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using System.Globalization;
using WebAppCacheTimerJob;
using DalvaNia.TimerJob;
using Evviria.WebReader.Sharepoint.Evviria.TimerJob;


namespace LorreMex.Features.EvviriaWebReaderServiceInstaller
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation, uninstallation, and upgrade.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("2375c6c4-6835-4551-81df-eb94bd186b98")]
    public class EvviriaWebReaderServiceInstallerEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Every failure is logged, what was set up is rolled back and the exception reaches the
        /// caller, so activation fails.
        /// </summary>
        private ConversionService _InitService()
        {
            // Two layers of handling: failures before the inner try (no farm, lookup, creation)
            // come straight here, while failures after it are rolled back first and then rethrown
            // into this block.
            try
            {
                SPFarm farm = SPFarm.Local;
                // Nothing has been made yet at this point, so the exception skips the rollback and
                // reaches the outer catch directly.
                if (null == farm)
                {
                    throw new System.InvalidOperationException("No farm object available.");
                }

                var service = default(ConversionService);

                // Only the first ConversionService in the farm is used; the break leaves any
                // others untouched.
                foreach(var item in farm.Services.OfType<ConversionService>())
                {
                    var msg = string.Format("EvviriaWebReaderServiceInstaller - Found Conversion service: {0}", item.Id);
                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, msg);
                    service = item;
                    break;
                }

                // Reached only when the farm holds no ConversionService at all.
                if(service == null)
                {
                    service = new ConversionService(SPFarm.Local);

                    try
                    {
                        // The Unprovision and Delete calls on this object run with their
                        // exceptions ignored, and a second object is built below for use.
                        service.Unprovision();
                    }
                    catch { }

                    try
                    {
                        service.Delete();
                    }
                    catch { }

                    // The service from here on is this second object, which is not stored in the
                    // farm until Update below.
                    service = new ConversionService(SPFarm.Local);
                    var msg = string.Format("EvviriaWebReaderServiceInstaller - Created New Conversion service: {0}", service.Id);
                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, msg);
                }

                // Collects every instance this run deals with, both new and already present, so
                // the catch below can unprovision and delete them.
                var instances = new ArrayList();
                var proxy = default(ConversionServiceProxy);

                try
                {
                    // Stores the service in the farm configuration before it is provisioned and
                    // before instances and the proxy are built around it.
                    service.Update();

                    if (service.Status != SPObjectStatus.Online)
                    {
                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Provisioning Conversion service");
                        service.Provision();
                    }                    

                    foreach (var serverInstance in farm.Servers)
                    {
                        // Single-server-farm and web-front-end servers get no instance; a farm
                        // with one front end and two application servers ends up with two
                        // instances.
                        if(serverInstance.Role != SPServerRole.SingleServerFarm && serverInstance.Role != SPServerRole.WebFrontEnd)
                        {
                            // The lookup by type gives null when this server has no conversion
                            // instance yet.
                            var instance = serverInstance.ServiceInstances.GetValue<ConversionServiceInstance>();
                            if(instance == null)
                            {
                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Creating new Conversion service instance");
                                try
                                {
                                    instance = new ConversionServiceInstance(serverInstance, service);
                                    // Added before Update, so an instance whose Update fails is
                                    // still in the list and is removed if a later step triggers
                                    // the rollback.
                                    instances.Add(instance);

                                    instance.Update();
                                    continue;
                                }
                                catch(Exception ex)
                                {
                                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Warning, "EvviriaWebReaderServiceInstaller - Creating new Conversion service instance failed on server " + serverInstance.Name + ":" + ex.Message + "\n" + ex.StackTrace);
                                    continue;
                                }
                            }

                            // Existing instances are tracked too, so a rollback would unprovision
                            // and delete them as well as the new ones.
                            instances.Add(instance);
                        }
                    }

                    // One proxy per farm: an existing one is reused, otherwise one is created and
                    // stored.
                    proxy = farm.ServiceProxies.GetValue<ConversionServiceProxy>();

                    if (proxy == null)
                    {
                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Creating Conversion service proxy");
                        proxy = new ConversionServiceProxy(farm);
                        proxy.Update();
                    }

                    // A proxy that was found may be offline, so it is provisioned whether it was
                    // found or just created.
                    if (proxy.Status != SPObjectStatus.Online)
                    {
                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Provisioning Conversion service proxy");
                        proxy.Provision();
                    }

                    return service;
                }
                catch(Exception ex)
                {
                    // Rollback runs proxy first, then instances, then the service; all of it sits
                    // in one try, so the first rollback step that throws skips every later one.
                    try
                    {
                        // Proxy is still null when the failure came before it was looked up or
                        // created.
                        if(proxy != null)
                        {
                            if (proxy.Status == SPObjectStatus.Online)
                            {
                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Unprovisioning Conversion service proxy");
                                proxy.Unprovision();
                            }

                            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Deleting Conversion service proxy");
                            proxy.Delete();
                        }


                        var msg = "";
                        // The ArrayList is untyped, so each element is cast to SPServiceInstance
                        // by the foreach.
                        foreach (SPServiceInstance instance in instances)
                        {
                            if (instance != null)
                            {
                                if (instance.Status == SPObjectStatus.Online)
                                {
                                    msg = string.Format("EvviriaWebReaderServiceInstaller - Unprovisioning conversion service instance: {0}", service.Id);
                                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, msg);
                                    instance.Unprovision();
                                }

                                msg = string.Format("EvviriaWebReaderServiceInstaller - Deleting conversion service instance: {0}", service.Id);
                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, msg);
                                instance.Delete();
                            }
                        }

                        // The service is removed even when it was found in the farm rather than
                        // created in this call.
                        if (service != null)
                        {
                            if (service.Status == SPObjectStatus.Online)
                            {
                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Unprovisioning Conversion service");
                                service.Unprovision();
                            }

                            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Deleting Conversion service");
                            service.Delete();
                        }
                    }
                    catch { }
                    // The original exception goes on to the outer catch, which logs it and
                    // rethrows to the caller.
                    throw ex;
                }

            }
            catch (Exception ex)
            {
                // Both early failures and rolled-back failures end here, logged as errors before
                // leaving the method.
                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Error, "EvviriaWebReaderServiceInstaller - initialize service exception:" + ex.Message + "\n" + ex.StackTrace);
                // Activation fails rather than go on over a half-built setup.
                throw;
            }
            
        }

        /// <summary>
        /// Registers, each once and recurring, the job that makes the web applications' cache sites
        /// and the job that makes the default service application where activation could not, and
        /// schedules the components install on every server. Failures are only logged.
        /// </summary>
        private void _RegisterTimerJobs()
        {
            try
            {
                var timerService = SPFarm.Local.TimerService;
                // Both job objects are built on every call, but only those whose names are not yet
                // registered are stored.
                foreach (var job in new SPJobDefinition[] {
                    new WebAppCacheCreateTimerJob(WebAppCacheMangaer.GetCreateJobName(), timerService, null, SPJobLockType.Job),
                    new DefaultServiceAppCheckTimer(timerService, null, SPJobLockType.Job) })
                {
                    // An existing job of the same name is left exactly as it is, schedule
                    // included.
                    if (null == timerService.JobDefinitions.GetValue<SPJobDefinition>(job.Name))
                    {
                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Registering timer job " + job.Name);
                        // Both new jobs recur every 5 minutes.
                        job.Schedule = new SPMinuteSchedule() { Interval = 5 };
                        job.Update();
                    }
                }

                // Inside the same try, so if storing a recurring job throws, no component install
                // job is scheduled.
                _ScheduleComSetup(true);
            }
            catch (Exception ex)
            {
                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Error, "Register timer jobs failed:" + ex.Message);
            }
        }

        /// <summary>
        /// Schedules the components install (true) or uninstall (false) once on each server.
        /// </summary>
        private void _ScheduleComSetup(bool bInstall)
        {
            // Every server in the farm gets a job, whatever its role, unlike the instance creation
            // in _InitService.
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                // The job name depends on both the server and the direction, so install and
                // uninstall jobs for one server are separate entries.
                var job = SPFarm.Local.TimerService.JobDefinitions.GetValue<ComSetupJobDefination>(ComSetupJobDefination.GetTimerJobName(server, bInstall));
                if (null == job)
                {
                    // Reusing a found job keeps one job per server and direction; running setup
                    // again reschedules that job rather than adding another.
                    job = new ComSetupJobDefination(server, bInstall);
                }

                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Scheduling " + job.Name);
                // A one-time schedule set to the current local time, so the timer service picks
                // the job up on its next pass. Exceptions here go to the caller, and both callers
                // catch and log them.
                job.Schedule = new SPOneTimeSchedule(DateTime.Now);
                job.Update();
            }
        }

        /// <summary>
        /// Activation runs in three stages: service setup, whose exception ends activation; the
        /// default service application with local instance provisioning, whose failure is only
        /// logged; and timer job registration, which runs after both.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller FeatureActivated!");

            // Exceptions from _InitService are not caught here, so neither the default service
            // application nor the timer jobs are reached when setup fails.
            var service = _InitService();

            try
            {
                // Only a true result leads to provisioning; false skips it, and an exception is
                // logged while the timer jobs are still registered.
                var ret = ServiceAppHelper.CreateDefaultServiceApplication();
                if(ret == true)
                {
                    if (service != null)
                    {
                        // These filters leave at most the local server, and only when it is
                        // neither a single-server farm nor a web front end. Activating from a
                        // front end provisions no instance here.
                        foreach (SPServer server in SPFarm.Local.Servers)
                        {
                            if (server.Role == SPServerRole.SingleServerFarm)
                            {
                                continue;
                            }

                            if (server != SPServer.Local)
                            {
                                continue;
                            }

                            if (server.Role == SPServerRole.WebFrontEnd)
                            {
                                continue;
                            }

                            // Null when no instance exists on this server, for example when its
                            // creation failed in _InitService; nothing is provisioned then.
                            var instance = server.ServiceInstances.GetValue<ConversionServiceInstance>();

                            if (instance != null)
                            {
                                if (instance.Status != SPObjectStatus.Online)
                                {
                                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Provisioning Conversion service instance");
                                    instance.Provision();
                                }
                            }
                        }
                    }
                }                
            }
            catch(Exception ex)
            {
                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Error, "Create default service application failed:" + ex.Message);
            }

            // Runs whatever the outcome of the default service application step.
            _RegisterTimerJobs();
        }

        /// <summary>
        /// Teardown removes children before their parents: instances, then application proxies and
        /// the proxy, then service applications, then the service, and last the timer jobs.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - deactivating feature");
            
            try
            {
                // The exception is caught below; the timer job block further down still runs.
                if (null == SPFarm.Local)
                {
                    throw new System.InvalidOperationException("No farm object available");
                }

                // Holds instances on other servers, whose removal must wait for their timer jobs
                // to finish.
                var instances = new ArrayList();

                // Every farm service is visited; anything that is not a ConversionService is
                // skipped.
                foreach (var service in SPFarm.Local.Services)
                {
                    if (!(service is ConversionService)) continue;
                    if (null == service) continue;

                    var msg = string.Format("EvviriaWebReaderServiceInstaller - Found Conversion service: {0}", service.Id);
                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, msg);

                    var cs = service as ConversionService;

                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service uninstalling:" + cs.Name);

                    foreach (SPServiceInstance instance in cs.Instances)
                    {
                        if (instance is ConversionServiceInstance)
                        {
                            // Instances on this server are unprovisioned and deleted directly;
                            // those on other servers are handed to a timer job.
                            if (instance.Server == SPServer.Local)
                            {
                                if (instance.Status == SPObjectStatus.Online)
                                {
                                    instance.Unprovision();
                                }

                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service instance uninstalling:" + instance.Name);
                                instance.Delete();
                            }
                            else
                            {
                                // The name pattern must match the one rebuilt in the wait loop
                                // below, since that loop finds the job only by name.
                                var jobName = string.Format(CultureInfo.InvariantCulture, "job-service-instance-{0}", instance.Id.ToString());

                                var job = SPFarm.Local.TimerService.JobDefinitions.GetValue<SPServiceInstanceJobDefinition>(jobName);
                                // An existing job with this name is reused as it stands and not
                                // rescheduled.
                                if (null == job)
                                {
                                    var schedule = new SPOneTimeSchedule(DateTime.Now);
                                    // A one-time job, built with false for this instance, set to
                                    // run at the current time.
                                    job = new SPServiceInstanceJobDefinition(instance, false)
                                    {
                                        Schedule = schedule
                                    };

                                    job.Update();
                                }

                                // Added whether the job was new or already present.
                                instances.Add(instance);
                            }
                        }
                    }

                    // Instances are waited on one after another, not in parallel.
                    foreach (var instance in instances)
                    {
                        var begin = DateTime.Now;
                        var jobName = string.Format(CultureInfo.InvariantCulture, "job-service-instance-{0}", ((SPServiceInstance)instance).Id.ToString());
                        var timedOut = false;
 
                        // Polls once a second; the job no longer being found by name counts as
                        // done.
                        while (true)
                        {
                            var job = SPFarm.Local.TimerService.JobDefinitions.GetValue<SPServiceInstanceJobDefinition>(jobName);

                            if (null == job)
                            {
                                break;
                            }

                            var span = DateTime.Now - begin;
 
                            // The limit is 1800 seconds, 30 minutes per instance, so three
                            // instances whose jobs never finish block deactivation for up to 90
                            // minutes.
                            if (span.TotalSeconds > 1800)
                            {
                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Warning, "Evviria service instance unprovision timeout:" + jobName);
                                timedOut = true;
                                break;
                            }
 
                            System.Threading.Thread.Sleep(1000);
                        }

                        // An instance whose wait timed out is not deleted and stays in the farm.
                        if (!timedOut)
                        {
                            ((SPServiceInstance)instance).Delete();
                        }
                    }

                    var proxy = SPFarm.Local.ServiceProxies.GetValue<ConversionServiceProxy>();
                    if (proxy != null)
                    {
                        // Only conversion application proxies under this proxy are unprovisioned
                        // and deleted.
                        foreach (SPServiceApplicationProxy application in proxy.ApplicationProxies)
                        {
                            if (application is ConversionServiceApplicationProxy)
                            {
                                if (application.Status == SPObjectStatus.Online)
                                {
                                    application.Unprovision();
                                }

                                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service app proxy uninstalling:" + application.Name);
                                application.Delete();
                            }
                        }

                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service proxy uninstalling:" + proxy.Name);
                        // The proxy is taken out of the farm's proxy collection by its Id instead
                        // of by Delete.
                        SPFarm.Local.ServiceProxies.Remove(proxy.Id);
                    }

                    // Service applications go after the proxies that point to them and before the
                    // service itself.
                    foreach (SPServiceApplication application in cs.Applications)
                    {
                        if (application is ConversionServiceApplication)
                        {
                            if (application.Status == SPObjectStatus.Online)
                            {
                                application.Unprovision();
                            }

                            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service app uninstalling:" + application.Name);
                            application.Delete();
                        }
                    }

                    if (cs.Status == SPObjectStatus.Online)
                    {
                        cs.Unprovision();
                    }

                    cs.Delete();
                    SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria service uninstalled:" + cs.Name);
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the teardown at that point and is logged as an error. Objects
                // not yet reached stay in the farm.
                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Error, "Unexpected exception while deactivating feature." + ex.Message + "\n" + ex.StackTrace);
            }


            // Runs even when the teardown above failed, so the timer jobs are removed either way.
            try
            {
                // Jobs that were never registered are not found by these names and are skipped.
                foreach (var name in new[] { WebAppCacheMangaer.GetCreateJobName(), DefaultServiceAppCheckTimer.JOB_NAME_CHECKAPP })
                {
                    var job = SPFarm.Local.TimerService.JobDefinitions.GetValue<SPJobDefinition>(name);
                    if (null != job)
                    {
                        SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "Evviria timer job deleting:" + name);
                        job.Delete();
                    }
                }

                // The uninstall direction schedules one component removal job on every server in
                // the farm.
                _ScheduleComSetup(false);
            }
            catch (Exception ex)
            {
                SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Error, "Unregister timer jobs failed:" + ex.Message);
            }

            SharepointHelper.LogToSharepoint("EvviriaWebReaderEventReceiver", TraceSeverity.High, EventSeverity.Verbose, "EvviriaWebReaderServiceInstaller - Feature deactivated");
        }

        /// <summary>
        /// Install and uninstall do no work; all setup and teardown happens on activation and
        /// deactivation.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }


        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }




    }
}
