// Stand-in for IBatisNet.DataMapper's mapped statements: a statement of a sql map (<select>,
// <insert>, <update>, <delete>, <statement>) whose text, with its <dynamic> and
// <isPropertyAvailable>/<isNotPropertyAvailable> blocks, is turned per call into SQL with
// #Name# written as the parameter @Name, its value taken from the parameter object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using IBatisNet.DataMapper;
using IBatisNet.DataMapper.Configuration.Sql;
using IBatisNet.DataMapper.Configuration.Statements;
using IBatisNet.DataMapper.MappedStatements;
using IBatisNet.DataMapper.Scope;

namespace IBatisNet.DataMapper.MappedStatements
{
    public interface IMappedStatement
    {
        string Id { get; }
        Statement Statement { get; }
    }

    public class MappedStatement : IMappedStatement
    {
        public MappedStatement(string id, Statement statement)
        {
            Id = id;
            Statement = statement;
        }

        public string Id { get; private set; }
        public Statement Statement { get; private set; }
    }
}

namespace IBatisNet.DataMapper.Configuration.Statements
{
    public class Statement
    {
        public Statement(string id, string resultClass, DynamicSql sql)
        {
            Id = id;
            ResultClass = resultClass;
            Sql = sql;
        }

        public string Id { get; private set; }
        /// <summary>Type name or alias of the rows' class; null when the caller's type is used.</summary>
        public string ResultClass { get; private set; }
        public DynamicSql Sql { get; private set; }
    }

    public class PreparedStatement
    {
        public string PreparedSql { get; internal set; }
        /// <summary>Parameter name (with '@') to value.</summary>
        public IDictionary<string, object> Parameters { get; } = new Dictionary<string, object>();
    }
}

namespace IBatisNet.DataMapper.Scope
{
    public class RequestScope
    {
        public IMappedStatement MappedStatement { get; internal set; }
        public SqlMapSession Session { get; internal set; }
        public PreparedStatement PreparedStatement { get; internal set; }
    }
}

namespace IBatisNet.DataMapper.Configuration.Sql
{
    public class DynamicSql
    {
        /// <summary>
        /// Only #Name# with a plain identifier becomes a parameter. iBATIS.NET's property paths,
        /// inline type settings such as #Name:DbType#, and $Name$ substitutions are not turned into
        /// parameters here.
        /// </summary>
        private static readonly Regex ParameterPattern = new Regex("#([A-Za-z_][A-Za-z0-9_]*)#");
        private readonly XmlElement _node;

        public DynamicSql(XmlElement node)
        {
            _node = node;
        }

        public RequestScope GetRequestScope(IMappedStatement mappedStatement, object parameterObject, SqlMapSession session)
        {
            PreparedStatement prepared = new PreparedStatement();
            string sql = Render(_node, parameterObject);
            prepared.PreparedSql = ParameterPattern.Replace(sql, m =>
            {
                prepared.Parameters["@" + m.Groups[1].Value] = GetValue(parameterObject, m.Groups[1].Value) ?? DBNull.Value;
                return "@" + m.Groups[1].Value;
            }).Trim();
            return new RequestScope { MappedStatement = mappedStatement, Session = session, PreparedStatement = prepared };
        }

        // Text is kept; a conditional child is kept with its prepend when its test holds. Inside
        // <dynamic> the first kept child loses its prepend, and a <dynamic> with no kept child
        // (null) is left out along with its own prepend.
        private static string Render(XmlNode node, object param)
        {
            StringBuilder sb = new StringBuilder();
            bool isDynamic = node.LocalName == "dynamic", kept = false;
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlText || child is XmlCDataSection || child is XmlWhitespace || child is XmlSignificantWhitespace)
                {
                    sb.Append(child.Value);
                    continue;
                }
                XmlElement element = child as XmlElement;
                string body = element != null && Test(element, param) ? Render(element, param) : null;
                if (body == null)
                    continue;
                string prepend = isDynamic && !kept ? "" : element.GetAttribute("prepend");
                kept = true;
                sb.Append(' ').Append(prepend).Append(' ').Append(body).Append(' ');
            }
            return isDynamic && !kept ? null : sb.ToString();
        }

        private static bool Test(XmlElement element, object param)
        {
            switch (element.LocalName)
            {
                case "dynamic":
                    return true;
                case "isPropertyAvailable":
                    return HasProperty(param, element.GetAttribute("property"));
                case "isNotPropertyAvailable":
                    return !HasProperty(param, element.GetAttribute("property"));
                default:
                    // Any other element, such as isNotNull, isEqual or iterate, throws here, while
                    // iBATIS.NET renders them.
                    throw new NotSupportedException("Sql map element <" + element.LocalName + "> is not supported.");
            }
        }

        private static bool IsScalar(object value)
        {
            return value is string || value is DateTime || value is decimal || value is Guid || (value != null && value.GetType().IsPrimitive);
        }

        private static bool HasProperty(object param, string name)
        {
            if (param is IDictionary)
                return ((IDictionary)param).Contains(name);
            return param != null && !IsScalar(param) && FindProperty(param.GetType(), name) != null;
        }

        private static object GetValue(object param, string name)
        {
            if (param == null || IsScalar(param))
                return param;
            if (param is IDictionary)
                return ((IDictionary)param)[name];
            PropertyInfo property = FindProperty(param.GetType(), name);
            if (property == null)
                throw new ArgumentException("The parameter object of type " + param.GetType().FullName + " has no property '" + name + "'.");
            return property.GetValue(param, null);
        }

        internal static PropertyInfo FindProperty(Type type, string name)
        {
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
        }
    }
}
