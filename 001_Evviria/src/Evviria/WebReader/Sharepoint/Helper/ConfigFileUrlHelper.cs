/*
 * Builds the local file path of the log4net configuration kept in this product's Layouts folder
 * under the SharePoint setup root.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Evviria.WebReader.Sharepoint.Helper
{
    public static class ConfigFileUrlHelper
    {
        public static string GetLog4NetConfigFileUrl()
        {
            return SPUtility.GetGenericSetupPath(
                            @"TEMPLATE\Layouts\Evviria.WebReader.Sharepoint" + @"\Config\log4net.config");
        }
    }
}
