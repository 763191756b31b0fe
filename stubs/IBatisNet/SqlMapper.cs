// Stand-in for IBatisNet.DataMapper's SqlMapper: runs the mapped statements read by
// DomSqlMapBuilder against MariaDB/MySQL through MySqlConnector, and maps result rows onto the
// result class by column name = property name (case-insensitive). A statement runs on the
// thread's open session (OpenConnection) when there is one, else on a pooled connection of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using IBatisNet.Common;
using IBatisNet.Common.Exceptions;
using IBatisNet.DataMapper.Configuration.Sql;
using IBatisNet.DataMapper.MappedStatements;
using IBatisNet.DataMapper.Scope;
using MySqlConnector;

namespace IBatisNet.DataMapper
{
    public interface ISqlMapper
    {
        IDataSource DataSource { get; }
        object Insert(string statementName, object parameterObject);
        int Update(string statementName, object parameterObject);
        int Delete(string statementName, object parameterObject);
        T QueryForObject<T>(string statementName, object parameterObject);
        IList<T> QueryForList<T>(string statementName, object parameterObject);
        IMappedStatement GetMappedStatement(string id);
        bool IsSessionStarted { get; }
        SqlMapSession OpenConnection();
        SqlMapSession LocalSession { get; }
    }

    public class SqlMapSession : IDisposable
    {
        private readonly SqlMapper _mapper;

        internal SqlMapSession(SqlMapper mapper)
        {
            _mapper = mapper;
            Connection = new MySqlConnection(mapper.DataSource.ConnectionString);
        }

        public MySqlConnection Connection { get; private set; }

        public void OpenConnection()
        {
            Connection.Open();
        }

        public void CloseConnection()
        {
            Connection.Close();
            _mapper.EndSession(this);
        }

        public void Dispose()
        {
            CloseConnection();
        }
    }

    public class SqlMapper : ISqlMapper
    {
        private static readonly Dictionary<string, Type> BuiltinTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "int", typeof(int) }, { "long", typeof(long) }, { "string", typeof(string) }, { "bool", typeof(bool) }
        };
        private readonly Dictionary<string, IMappedStatement> _statements = new Dictionary<string, IMappedStatement>();
        private readonly Dictionary<string, string> _typeAliases;
        private readonly ThreadLocal<SqlMapSession> _localSession = new ThreadLocal<SqlMapSession>();

        public SqlMapper(IDataSource dataSource, Dictionary<string, string> typeAliases)
        {
            DataSource = dataSource;
            _typeAliases = typeAliases;
        }

        public IDataSource DataSource { get; private set; }

        public bool IsSessionStarted
        {
            get { return _localSession.Value != null; }
        }

        public SqlMapSession LocalSession
        {
            get { return _localSession.Value; }
        }

        public SqlMapSession OpenConnection()
        {
            if (IsSessionStarted)
                throw new IBatisNetException("A connection is already open on this thread.");
            SqlMapSession session = new SqlMapSession(this);
            session.OpenConnection();
            _localSession.Value = session;
            return session;
        }

        internal void EndSession(SqlMapSession session)
        {
            if (_localSession.Value == session)
                _localSession.Value = null;
        }

        internal void AddMappedStatement(IMappedStatement statement)
        {
            if (_statements.ContainsKey(statement.Id))
                throw new IBatisNetException("The sql map already has a statement named '" + statement.Id + "'.");
            _statements.Add(statement.Id, statement);
        }

        public IMappedStatement GetMappedStatement(string id)
        {
            IMappedStatement statement;
            if (!_statements.TryGetValue(id, out statement))
                throw new IBatisNetException("This SQL map does not contain a MappedStatement named " + id);
            return statement;
        }

        public object Insert(string statementName, object parameterObject)
        {
            Execute(statementName, parameterObject, command => command.ExecuteNonQuery());
            // Always returns null. The stub runs no selectKey, unlike IBatisNet, whose Insert
            // returns the key that a selectKey element of the statement produces.
            return null;
        }

        public int Update(string statementName, object parameterObject)
        {
            return Execute(statementName, parameterObject, command => command.ExecuteNonQuery());
        }

        public int Delete(string statementName, object parameterObject)
        {
            return Execute(statementName, parameterObject, command => command.ExecuteNonQuery());
        }

        public T QueryForObject<T>(string statementName, object parameterObject)
        {
            IList<T> list = QueryForList<T>(statementName, parameterObject);
            // When the statement gives several rows, the extra rows are dropped and the first one
            // is returned. IBatisNet's QueryForObject throws when more than one row comes back.
            return list.Count > 0 ? list[0] : default(T);
        }

        public IList<T> QueryForList<T>(string statementName, object parameterObject)
        {
            IMappedStatement statement = GetMappedStatement(statementName);
            Type resultType = statement.Statement.ResultClass == null ? typeof(T) : ResolveType(statement.Statement.ResultClass);
            return Execute(statementName, parameterObject, command =>
            {
                List<T> list = new List<T>();
                using (MySqlDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        list.Add((T)MapRow(reader, resultType));
                }
                return list;
            });
        }

        private TResult Execute<TResult>(string statementName, object parameterObject, Func<MySqlCommand, TResult> run)
        {
            IMappedStatement statement = GetMappedStatement(statementName);
            SqlMapSession session = LocalSession;
            bool ownSession = session == null;
            if (ownSession)
            {
                session = new SqlMapSession(this);
                session.OpenConnection();
            }
            try
            {
                RequestScope request = statement.Statement.Sql.GetRequestScope(statement, parameterObject, session);
                using (MySqlCommand command = session.Connection.CreateCommand())
                {
                    command.CommandText = request.PreparedStatement.PreparedSql;
                    foreach (KeyValuePair<string, object> parameter in request.PreparedStatement.Parameters)
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value);
                    return run(command);
                }
            }
            finally
            {
                if (ownSession)
                    session.CloseConnection();
            }
        }

        private static object MapRow(MySqlDataReader reader, Type type)
        {
            if (type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal))
                return ConvertValue(reader.GetValue(0), type);
            object row = Activator.CreateInstance(type);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                PropertyInfo property = DynamicSql.FindProperty(type, reader.GetName(i));
                if (property != null && property.CanWrite && !reader.IsDBNull(i))
                    property.SetValue(row, ConvertValue(reader.GetValue(i), property.PropertyType), null);
            }
            return row;
        }

        private static object ConvertValue(object value, Type type)
        {
            if (value == null || value is DBNull)
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        // A result class is a type alias, a built-in name, an assembly-qualified name, or a type
        // name (full or short) found in the loaded assemblies.
        private Type ResolveType(string name)
        {
            string aliased;
            if (_typeAliases.TryGetValue(name, out aliased))
                name = aliased;
            Type type;
            if (BuiltinTypes.TryGetValue(name, out type))
                return type;
            type = Type.GetType(name, false);
            if (type != null)
                return type;
            string typeName = name.Split(',')[0].Trim();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeName, false);
                if (type != null)
                    return type;
            }
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                foreach (Type candidate in types)
                {
                    if (candidate != null && candidate.Name == typeName)
                        return candidate;
                }
            }
            throw new IBatisNetException("Could not load the result class '" + name + "'.");
        }
    }
}
