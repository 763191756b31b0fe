/*
 * Copies the config files shipped under the SharePoint setup TEMPLATE\Layouts folder into an
 * SPEvviriaWebReader folder beside the running application, and can remove that folder again.
 * Failures in either step are rethrown as SPException, with the original exception as the inner
 * exception.
 */
using System;
using System.IO;
using Evviria.Reader.Web.Common.Utils;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;


namespace Evviria.WebReader.Sharepoint.Helper
{
    public static class ConfigFileDeployHelper
    {
        public static void DeployConfigFiles()
        {
            string orgPath = SPUtility.GetGenericSetupPath(@"TEMPLATE\Layouts\Evviria.WebReader.Sharepoint\Config\Deploy");
          

            // The old copy is removed first so that files no longer shipped do not survive a
            // redeploy. If removal fails, its SPException is caught here and wrapped a second
            // time.
            try
            {
                // Remove the directory if it Exists
                RemoveConfigFiles();

                string applocalFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                string path = Path.Combine(applocalFolder, @"SPEvviriaWebReader\");

                FileUtils.DirectoryCopy(orgPath, path, true);
            }
            catch (Exception e)
            {
                throw new SPException("Error Deploy Evviria Web Reader Conversion Service Config Files.", e);
            }
        }

        public static void RemoveConfigFiles()
        {
            string applocalFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            string path = Path.Combine(applocalFolder, @"SPEvviriaWebReader\");

            try
            {
                DirectoryInfo di = new DirectoryInfo(path);
                // Deleting recursively, and only when the folder exists, makes removal a no-op
                // where nothing was deployed.
                if (di.Exists)
                {
                    di.Delete(true);
                }
            }
            catch (Exception e)
            {
                throw new SPException("Error Remove Evviria Web Reader Conversion Service Config Files.", e);
            }
        }
    }
}
