/*
 * Sets up this product's conversion service application in the local SharePoint farm and brings
 * its service instances online. CreateDefaultServiceApplication is the entry point: it returns
 * early if an application with the default name already exists, gets a host pool from
 * CheckApppoolExsit, then calls SetupConversionServiceApp. SetupConversionServiceApp runs
 * CreateServiceApplication before CreateServiceApplicationProxy, because the proxy is built from
 * the new application's Uri. The pool lookup and creation call non-public SharePoint static
 * methods through reflection. Failures are logged through SharepointHelper, and the entry point
 * turns them into a false result.
 */
using System;
using System.IO;
using System.Security.Permissions;

using System.Data;
using System.Data.OleDb;
using System.Diagnostics;
using System.Management.Automation;
using System.Reflection;

using Microsoft.SharePoint;

using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Microsoft.SharePoint.Administration.Claims;
using log4net;
using log4net.Config;

namespace Evviria.WebReader.Intergration.Sharepoint.Helper
{
    public class ServiceAppHelper
    {

        /// <summary>
        /// CreateDefaultServiceApplication uses this name to decide whether the default application
        /// already exists and to name the new one; its proxy gets the same name with " Proxy"
        /// appended.
        /// </summary>
        public static string DefaultEvviriaServiceAppName = "Evviria PDF Conversion Service";

        /// <summary>
        /// Saves the new application once before changing its status, adds an HTTP endpoint, then
        /// saves again with Update(true) so the status and endpoint are stored before Provision
        /// runs.
        /// </summary>
        public static ConversionServiceApplication CreateServiceApplication(string serviceAppName, ConversionService service, SPIisWebServiceApplicationPool appPool)
        {
            ConversionServiceApplication application = ConversionServiceApplication.Create(serviceAppName, service, appPool);
            application.Update();
            if (application.Status != SPObjectStatus.Online)
            {
                application.Status = SPObjectStatus.Online;
            }

            application.AddServiceEndpoint(string.Empty, SPIisWebServiceBindingType.Http);
            application.Update(true);
            application.Provision();
            return application;
        }

        /// <summary>
        /// Throws InvalidOperationException when the farm has no ConversionServiceProxy registered;
        /// otherwise the proxy points at serviceApp.Uri, so the application must already exist.
        /// </summary>
        public static void CreateServiceApplicationProxy(ConversionServiceApplication serviceApp, string serviceAppName, bool bAddToDefaultList)
        {
            // Obtain the service proxy instance.
            ConversionServiceProxy svcProxy = SPFarm.Local.ServiceProxies.GetValue<ConversionServiceProxy>();
            
            if (null == svcProxy)
            {
                throw new InvalidOperationException("The service proxy is not installed.");
            }
            else
            {
                // With the default name this gives "Evviria PDF Conversion Service Proxy".
                ConversionServiceApplicationProxy svcAppProxy = new ConversionServiceApplicationProxy(serviceAppName + " Proxy", svcProxy, serviceApp.Uri);
                
                svcAppProxy.Update(true);
                svcAppProxy.Provision();
                if(svcAppProxy.Status != SPObjectStatus.Online)
                {
                    svcAppProxy.Status = SPObjectStatus.Online;
                }
                // A second save is needed because the status may have been changed after the first
                // Update and Provision.
                svcAppProxy.Update(true);
                
                // If bAddToDefaultList is true, add the new proxy to the default proxy group.
                if (bAddToDefaultList)
                {
                    // Adding to the farm's default proxy group and saving it lets web applications
                    // that use that group reach the new application.
                    SPServiceApplicationProxyGroup defaultProxyGroup = SPServiceApplicationProxyGroup.Default;
                    defaultProxyGroup.Add(svcAppProxy);
                    defaultProxyGroup.Update(true);
                }
            }
        }

        /// <summary>
        /// Scans every service instance on every farm server and provisions each
        /// ConversionServiceInstance that is not Online. Instances that are already Online are
        /// skipped, so calling this again does no repeat work for them.
        /// </summary>
        public static void StartServiceInstances()
        {
            foreach (SPServer server in SPFarm.Local.Servers)
            {
                foreach (SPServiceInstance si in server.ServiceInstances)
                {
                    ConversionServiceInstance cssi = si as ConversionServiceInstance;

                    if (cssi != null && cssi.Status != SPObjectStatus.Online)
                    {
                        cssi.Provision();
                        cssi.Status = SPObjectStatus.Online;
                    }
                }
            }
        }

        /// <summary>
        /// Returns, in order of preference: the pool named by EvviriaAPPPoolName if it exists, a
        /// newly created pool with that name, or the system default pool if creation returned null.
        /// Returns null when the default pool cannot be ensured or when any step throws.
        /// </summary>
        public static SPIisWebServiceApplicationPool CheckApppoolExsit()
        {
            try
            {
                string appPoolName = IisWebServiceApplicationPoolSectionEx.EvviriaAPPPoolName;
                // GetInstance, EnsureSystemDefault and Create are private statics found by exact
                // name and parameter types. If a lookup returns null, Invoke throws
                // NullReferenceException, which the catch below turns into a null result.
                MethodInfo GetApppool = typeof(SPIisWebServiceApplicationPool).GetMethod("GetInstance", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(SPFarm), typeof(string) }, null);
                SPIisWebServiceApplicationPool evviriaAppPool = GetApppool.Invoke(null, new object[] { SPFarm.Local, appPoolName }) as SPIisWebServiceApplicationPool;
                if (evviriaAppPool == null)
                {
                    SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Verbose, "Creating Evviria application pool.");
                    MethodInfo EnsureSystemDefault = typeof(SPIisWebServiceApplicationPool).GetMethod("EnsureSystemDefault", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { }, null);
                    SPIisWebServiceApplicationPool webServiceAppPool = EnsureSystemDefault.Invoke(null, new object[] { }) as SPIisWebServiceApplicationPool;
                    if (webServiceAppPool == null)
                    {
                        SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Warning, "Ensure default web service application pool failed.");
                        return null;
                    }
                    // The new pool runs under the same process account as the system default pool
                    // obtained above.
                    MethodInfo CreatApppool = typeof(SPIisWebServiceApplicationPool).GetMethod("Create", BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(SPFarm), typeof(string),typeof(SPProcessAccount) }, null);
                    evviriaAppPool = CreatApppool.Invoke(null, new object[] { SPFarm.Local, appPoolName,webServiceAppPool.ProcessAccount }) as SPIisWebServiceApplicationPool;
                    if (evviriaAppPool != null)
                    {
                        evviriaAppPool.Update();
                        SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Verbose, "Create Evviria application pool successfully.");
                    }
                    else
                    {
                        SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Warning, "Create Evviria application pool failed, use default service application pool instead.");
                        // Falling back to the default pool still lets the caller create the
                        // application.
                        return webServiceAppPool;
                    }
                    return evviriaAppPool;
                }
                SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Verbose, "Evviria application pool is already exist.");
                return evviriaAppPool;
            }
            catch (Exception Exc)
            {
                SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Warning, "Exception occurred while check Evviria application pool:" + Exc.Message + "\n" + Exc.StackTrace);
                return null;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException if the Conversion Service is not registered in the
        /// farm. Any failure while creating the application or proxy is rethrown as SPException
        /// with the original as inner exception, and CreateDefaultServiceApplication's outer catch
        /// logs only its message.
        /// </summary>
        private static void SetupConversionServiceApp(SPIisWebServiceApplicationPool webServiceAppPool, string serviceAppName)
        {
            ConversionService service = SPFarm.Local.Services.GetValue<ConversionService>();
            
            if (null == service)
            {
                throw new InvalidOperationException("The Conversion Service is not installed.");
            }

            // Create a new service application and its proxy.
            try
            {
                ConversionServiceApplication serviceApp = CreateServiceApplication(serviceAppName, service, webServiceAppPool);
                // Passing true puts the proxy into the default proxy group.
                CreateServiceApplicationProxy(serviceApp, serviceAppName, true);
            }
            catch (Exception Exc)
            {
                throw new SPException("Error creating Evviria Web Reader Conversion service application. Please goto Sharepoint Central Administration to Create it by yourself!", Exc);

            }
        }

        /// <summary>
        /// Returns true when the default application already exists or was created, and false
        /// otherwise. It catches every exception, so callers never see one.
        /// </summary>
        public static bool CreateDefaultServiceApplication()
        {
            try
            {
                if (SPFarm.Local == null)
                {
                    throw new NullReferenceException("SPFarm.Local");
                }
                ConversionService evviriaService = SPFarm.Local.Services.GetValue<ConversionService>();
                if (evviriaService == null)
                {
                    throw new InvalidOperationException("No service object available");
                }

                // Only a ConversionServiceApplication whose name matches the default name exactly
                // (case-sensitive) counts. Applications with other names do not stop a new one
                // from being created.
                foreach (SPServiceApplication serviceApp in evviriaService.Applications)
                {
                    if (serviceApp is ConversionServiceApplication && serviceApp.Name.Equals(DefaultEvviriaServiceAppName))
                    {
                        SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Verbose, "Default Evviria service application is already exist.");
                        return true;
                    }
                }

                SPIisWebServiceApplicationPool appPool = null;
                try
                {
                    appPool = CheckApppoolExsit();
                }
                catch (Exception Exc)
                {
                    SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Warning, "Check application pool failed:" + Exc.Message);
                    return false;
                }
                // A null pool has already been logged by CheckApppoolExsit, so this branch returns
                // false without logging again.
                if (appPool != null)
                {
                    SetupConversionServiceApp(appPool, DefaultEvviriaServiceAppName);
                }
                else
                {
                    return false;
                }
                SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Verbose, "Create default Evviria web service application successfully.");
                return true;
            }
            catch (Exception Exc)
            {
                SharepointHelper.LogToSharepoint("EvviriaPDFWebReader", TraceSeverity.High, EventSeverity.Warning, Exc.Message);
                return false;
            }
        }
    }
}
