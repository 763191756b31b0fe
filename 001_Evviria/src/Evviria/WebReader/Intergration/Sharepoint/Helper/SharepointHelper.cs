using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web;
using System.Xml;
using Evviria.WebReader.Common.Utils;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using MySqlConnector;

namespace Evviria.WebReader.Intergration.Sharepoint.Helper
{
    /// <summary>
    /// Farm helpers: the farm log, the EvviriaWebReader resource strings, settings kept in the
    /// farm's properties and the task database settings.
    /// </summary>
    public static class SharepointHelper
    {
        /// <summary>
        /// Farm property keys of the task database settings. The password is kept encrypted.
        /// </summary>
        public static readonly string DataSourceKey = "Evviria_DataSource";
        public static readonly string DataBaseKey = "Evviria_DataBase";
        public static readonly string DataBaseUserNameKey = "Evviria_DataBaseUserName";
        public static readonly string DataBaseUserPasswordKey = "Evviria_DataBaseUserPassword";

        /// <summary>
        /// Connect with the user name and password (true), not as the process account (false).
        /// </summary>
        public const bool SqlAuthentication = true;

        /// <summary>
        /// The task table that the task store's map (ConversionTask.xml) reads and writes, made when
        /// missing (the database stands in for SQL Server).
        /// </summary>
        private const string ConversionTaskTableSql = @"CREATE TABLE IF NOT EXISTS ConversionTask (
    TaskID varchar(256) NOT NULL,
    TaskState smallint NOT NULL,
    CreationDate datetime NOT NULL,
    ClosedDate datetime NULL,
    TaskDescription varchar(256) NOT NULL,
    LastActivedTime datetime NOT NULL,
    TaskHash longtext NOT NULL,
    RetryedTimes smallint NOT NULL DEFAULT 0,
    EnableRetryWihleFailed boolean NOT NULL,
    TaskType smallint NOT NULL,
    ProcessServerUrl varchar(256) NOT NULL,
    LocalCachePath varchar(256) NOT NULL,
    CONSTRAINT PK_ConversionTask PRIMARY KEY (TaskID)
) DEFAULT CHARSET=utf8mb4";

        private static readonly object _logLock = new object();
        private static readonly Dictionary<string, Dictionary<string, string>> _resources = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Appends one line to EvviriaWebReader.log in the farm folder (SHAREPOINT_FARM, else
        /// sharepoint-farm in the temp folder) and to the trace listeners. Logging never throws.
        /// </summary>
        public static void LogToSharepoint(string category, TraceSeverity traceSeverity, EventSeverity eventSeverity, string message)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}",
                DateTime.UtcNow, category, traceSeverity, eventSeverity, message);
            try
            {
                Trace.WriteLine(line);
                string farmFolder = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (string.IsNullOrEmpty(farmFolder))
                {
                    farmFolder = Path.Combine(Path.GetTempPath(), "sharepoint-farm");
                }
                lock (_logLock)
                {
                    Directory.CreateDirectory(farmFolder);
                    File.AppendAllText(Path.Combine(farmFolder, "EvviriaWebReader.log"), line + Environment.NewLine);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Resolves "$Resources:File,Key;" from the hive's Resources\File.resx. A string of another
        /// form, or a key that is not there, comes back as it is.
        /// </summary>
        public static string GetLocalizedString(string source, bool bHtmlEncode)
        {
            string value = source;
            if (source != null && source.StartsWith("$Resources:", StringComparison.OrdinalIgnoreCase))
            {
                string[] parts = source.Substring("$Resources:".Length).TrimEnd(';').Split(',');
                if (parts.Length == 2)
                {
                    string text;
                    if (GetResources(parts[0].Trim()).TryGetValue(parts[1].Trim(), out text))
                    {
                        value = text;
                    }
                }
            }
            return bHtmlEncode ? HttpUtility.HtmlEncode(value) : value;
        }

        private static Dictionary<string, string> GetResources(string resourceFile)
        {
            lock (_resources)
            {
                Dictionary<string, string> strings;
                if (!_resources.TryGetValue(resourceFile, out strings))
                {
                    strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    XmlDocument resx = new XmlDocument();
                    resx.Load(SPUtility.GetGenericSetupPath("Resources\\" + resourceFile + ".resx"));
                    foreach (XmlElement data in resx.SelectNodes("/root/data"))
                    {
                        XmlNode valueNode = data.SelectSingleNode("value");
                        strings[data.GetAttribute("name")] = valueNode == null ? "" : valueNode.InnerText;
                    }
                    _resources[resourceFile] = strings;
                }
                return strings;
            }
        }

        /// <summary>
        /// Reads a farm property. False, with value left as default(T), when the key is missing or
        /// holds another type.
        /// </summary>
        public static bool GetSettingValue<T>(this SPFarm farm, string settingKey, out T value)
        {
            value = default(T);
            if (farm.Properties.ContainsKey(settingKey) && farm.Properties[settingKey] is T)
            {
                value = (T)farm.Properties[settingKey];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sets a farm property and saves the farm.
        /// </summary>
        public static void SetSettingValue(SPFarm farm, string settingKey, object value)
        {
            farm.Properties[settingKey] = value;
            farm.Update();
        }

        /// <summary>
        /// Connects to the task database with the given settings and creates the ConversionTask
        /// table if it is missing. On failure the server's error text is put in error and false
        /// is returned.
        /// </summary>
        public static bool CheckEvviriaDataBase(string dataSource, ref string dataBase, string userName, string password, bool sqlAuthentication, ref string error)
        {
            try
            {
                using (MySqlConnection connection = new MySqlConnection(BuildConnectionString(dataSource, dataBase, userName, password, sqlAuthentication)))
                {
                    connection.Open();
                    using (MySqlCommand command = new MySqlCommand(ConversionTaskTableSql, connection))
                    {
                        command.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch (MySqlException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Saves the task database settings in the farm, the password encrypted as
        /// LorreMex.Helper.ConfigFileUrlHelper reads it back.
        /// </summary>
        public static void UpdateDatabseSettings(string dataSource, string dataBase, string userName, string password, bool sqlAuthentication)
        {
            SPFarm farm = SPFarm.Local;
            farm.Properties[DataSourceKey] = dataSource;
            farm.Properties[DataBaseKey] = dataBase;
            farm.Properties[DataBaseUserNameKey] = sqlAuthentication ? userName : "";
            farm.Properties[DataBaseUserPasswordKey] = EvviriaHttpUtils.EncryptQueryString(sqlAuthentication ? password : "");
            farm.Update();
        }

        private static string BuildConnectionString(string dataSource, string dataBase, string userName, string password, bool sqlAuthentication)
        {
            MySqlConnectionStringBuilder builder = new MySqlConnectionStringBuilder();
            builder.Server = dataSource ?? "";
            builder.Database = dataBase ?? "";
            if (sqlAuthentication)
            {
                builder.UserID = userName ?? "";
                builder.Password = password ?? "";
            }
            return builder.ConnectionString;
        }
    }
}
