/*
 * Builds the path to the timer job's log4net config file inside the SharePoint setup folder, using
 * SPUtility.GetGenericSetupPath.
 */
using System.Security;
using Microsoft.SharePoint.Utilities;

namespace Evviria.WebReader.Intergration.Sharepoint.Helper
{
    public static class TimeJobConfigUrlHelper
    {
        public static string GetLog4NetConfigFileUrl()
        {
            return SPUtility.GetGenericSetupPath(@"WebServices\EvviriaWebReaderService\Config\timerjobLog.config");
        }
    }
}
