// Stands in for SharePoint 2010's utilities: the hive ("14" root folder) is the folder named by
// SHAREPOINT_HIVE, else the 001_Evviria/hive folder found above this assembly. Hive paths are
// written Windows-style by callers; they are mapped to this disk ('\' as separator, names matched
// without regard to case when the exact one is absent).
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        private static string _hive;

        internal static string HiveRoot
        {
            get
            {
                string hive = Environment.GetEnvironmentVariable("SHAREPOINT_HIVE");
                if (!string.IsNullOrEmpty(hive))
                {
                    return Path.GetFullPath(hive);
                }
                if (_hive == null)
                {
                    string codeBase = Assembly.GetExecutingAssembly().CodeBase;
                    string dir = Path.GetDirectoryName(codeBase != null && codeBase.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
                        ? new Uri(codeBase).LocalPath : Assembly.GetExecutingAssembly().Location);
                    for (; dir != null; dir = Path.GetDirectoryName(dir))
                    {
                        string candidate = Path.Combine(dir, "001_Evviria", "hive");
                        if (Directory.Exists(candidate))
                        {
                            _hive = candidate;
                            break;
                        }
                        if (Path.GetFileName(dir) == "hive" && Directory.Exists(Path.Combine(dir, "TEMPLATE")))
                        {
                            _hive = dir;
                            break;
                        }
                    }
                }
                return _hive;
            }
        }

        /// <summary>The hive folder plus the relative path.</summary>
        public static string GetGenericSetupPath(string relativePath)
        {
            string path = HiveRoot;
            if (path == null)
            {
                throw new InvalidOperationException("The SharePoint hive folder was not found: set SHAREPOINT_HIVE.");
            }
            foreach (string part in (relativePath ?? string.Empty).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string next = Path.Combine(path, part);
                if (!File.Exists(next) && !Directory.Exists(next) && Directory.Exists(path))
                {
                    next = Directory.GetFileSystemEntries(path)
                        .FirstOrDefault(e => string.Equals(Path.GetFileName(e), part, StringComparison.OrdinalIgnoreCase)) ?? next;
                }
                path = next;
            }
            return path;
        }

        /// <summary>The date as yyyy-MM-ddTHH:mm:ssZ, as given (no time-zone conversion).</summary>
        public static string CreateISO8601DateTimeFromSystemDateTime(DateTime dtValue)
        {
            return dtValue.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A web's string property bag (keys in lower case); Update saves it.</summary>
    public class SPPropertyBag : StringDictionary
    {
        private readonly SPWeb _web;

        internal SPPropertyBag(SPWeb web)
        {
            _web = web;
        }

        public void Update()
        {
            _web.SavePropertyBag();
        }
    }
}
