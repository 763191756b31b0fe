// Stand-in for IBatisNet.DataMapper.Configuration.DomSqlMapBuilder: reads SqlMap.config
// (<settings useStatementNamespaces>, <alias>, <database><dataSource connectionString>,
// <sqlMaps><sqlMap resource|uri>) and each statement map (<sqlMap namespace>, <alias>,
// <statements>) into a SqlMapper. resource and relative uri paths are taken from the folder of
// SqlMap.config. The database provider is always MySqlConnector.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using IBatisNet.Common;
using IBatisNet.Common.Exceptions;
using IBatisNet.DataMapper.Configuration.Sql;
using IBatisNet.DataMapper.Configuration.Statements;
using IBatisNet.DataMapper.MappedStatements;

namespace IBatisNet.DataMapper.Configuration
{
    public class DomSqlMapBuilder
    {
        public ISqlMapper Configure(string resource)
        {
            string path = ToLocalPath(resource, null);
            XmlDocument config = Load(path);
            bool useStatementNamespaces = false;
            // Only useStatementNamespaces is read; other iBATIS.NET settings, such as
            // cacheModelsEnabled, are ignored here.
            foreach (XmlElement setting in Elements(config, "settings/setting"))
            {
                if (setting.HasAttribute("useStatementNamespaces"))
                    useStatementNamespaces = bool.Parse(setting.GetAttribute("useStatementNamespaces"));
            }
            Dictionary<string, string> aliases = new Dictionary<string, string>();
            AddAliases(config, aliases);
            DataSource dataSource = new DataSource();
            foreach (XmlElement element in Elements(config, "database/dataSource"))
            {
                dataSource.Name = element.GetAttribute("name");
                dataSource.ConnectionString = element.GetAttribute("connectionString");
            }
            SqlMapper mapper = new SqlMapper(dataSource, aliases);

            foreach (XmlElement sqlMap in Elements(config, "sqlMaps/sqlMap"))
            {
                string mapPath = sqlMap.HasAttribute("resource") ? sqlMap.GetAttribute("resource") : sqlMap.GetAttribute("uri");
                if (mapPath.Length == 0)
                    throw new IBatisNetException("A <sqlMap> in " + path + " needs a resource or uri attribute.");
                XmlDocument map = Load(ToLocalPath(mapPath, Path.GetDirectoryName(path)));
                AddAliases(map, aliases);
                string ns = map.DocumentElement.GetAttribute("namespace");
                foreach (XmlElement statement in Elements(map, "statements/*"))
                {
                    string id = useStatementNamespaces ? ns + "." + statement.GetAttribute("id") : statement.GetAttribute("id");
                    // Only resultClass is taken from a statement. Its resultMap, parameterClass
                    // and parameterMap attributes are ignored here, while iBATIS.NET maps rows and
                    // parameters through them.
                    string resultClass = statement.HasAttribute("resultClass") ? statement.GetAttribute("resultClass") : null;
                    mapper.AddMappedStatement(new MappedStatement(id, new Statement(id, resultClass, new DynamicSql(statement))));
                }
            }
            return mapper;
        }

        private static string ToLocalPath(string path, string baseFolder)
        {
            Uri uri;
            if (Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.IsFile)
                path = uri.LocalPath;
            if (Path.DirectorySeparatorChar == '/')
                path = path.Replace('\\', '/');
            return baseFolder == null ? Path.GetFullPath(path) : Path.Combine(baseFolder, path);
        }

        private static XmlDocument Load(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            return doc;
        }

        private static void AddAliases(XmlDocument doc, Dictionary<string, string> aliases)
        {
            foreach (XmlElement typeAlias in Elements(doc, "alias/typeAlias"))
                aliases[typeAlias.GetAttribute("alias")] = typeAlias.GetAttribute("type");
        }

        // Child elements of the root along a path, whatever XML namespace the file declares.
        private static IEnumerable<XmlElement> Elements(XmlDocument doc, string path)
        {
            string xpath = "/*";
            foreach (string step in path.Split('/'))
                xpath += step == "*" ? "/*" : "/*[local-name()='" + step + "']";
            foreach (XmlNode node in doc.SelectNodes(xpath))
                yield return (XmlElement)node;
        }
    }
}
