/*
 * Builds configuration paths and a database connection string for the web reader service. The two
 * path methods resolve config files in the service's WebServices folder under the SharePoint setup
 * directory. GetSqlMapperConnectString reads the server, database, user and stored password from
 * farm-level settings through SharepointHelper, decrypts the password, and joins the values into a
 * SQL Server connection string with fixed pooling options.
 */
using Microsoft.SharePoint.Utilities;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Microsoft.SharePoint.Administration;
using Evviria.WebReader.Common.Utils;

namespace LorreMex.Helper
{
    /// <summary>
    /// config file url Helper
    /// </summary>
    public static class ConfigFileUrlHelper
    {
        /// <summary>
        /// Gets the ISqlMapConfig.config file url
        /// </summary>
        /// <returns></returns>
        public static string GetSqlMapperConfigFileUrl()
        {
            return SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService\\Config\\SqlMap.config");
        }

        /// <summary>
        /// Gets the Log4NetConfig.config file url
        /// </summary>
        /// <returns></returns>
        public static string GetLog4NetConfigFileUrl()
        {
            return SPUtility.GetGenericSetupPath("WebServices\\EvviriaWebReaderService\\Config\\log4net.config");
        }
        /// <summary>
        /// 获取SQL语句配置文件连接字符串
        /// </summary>
        /// <returns></returns>
        public static string GetSqlMapperConnectString()
        {
            SPFarm spFarm = SPFarm.Local;
            //mssql
            string dataSource = "";
            string dataBase = "";
            string dataUserName = "";
            string dataUserPassword = "";
            SharepointHelper.GetSettingValue<string>(spFarm, SharepointHelper.DataSourceKey, out dataSource);//dbserver
            SharepointHelper.GetSettingValue<string>(spFarm, SharepointHelper.DataBaseKey, out dataBase);//dbname
            SharepointHelper.GetSettingValue<string>(spFarm, SharepointHelper.DataBaseUserNameKey, out dataUserName);//user
            SharepointHelper.GetSettingValue<string>(spFarm, SharepointHelper.DataBaseUserPasswordKey, out dataUserPassword);//password

            // The stored password is decrypted with the same routine the utilities use for query
            // strings before it enters the connection string.
            dataUserPassword = EvviriaHttpUtils.DecryptQueryString(dataUserPassword);

            // With server DB1, database Reader and user app this gives
            // server=DB1;database=Reader;user id=app;password= followed by the decrypted password,
            // then the fixed options: no connection reset, a 5 second connection lifetime, and a
            // pool of 100 to 2000 connections.
            return "server=" + dataSource + ";database=" + dataBase + ";user id=" + dataUserName + ";password=" + dataUserPassword + ";" +
                   "connection reset=false;connection lifetime=5; min pool size=100; max pool size=2000";
        }
    }
}
