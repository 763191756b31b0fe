using System;
using System.Collections.Generic;
using IBatisNet.DataMapper;
using IBatisNet.DataMapper.Scope;
using IBatisNet.Common.Exceptions;
using IBatisNet.DataMapper.MappedStatements;
using System.Collections;

namespace Evviria.WebReader.Common.Dao.Impl
{
    /// <summary>
    /// Base class for iBatis-specific Data Access Objects.
    /// </summary>
    public class BaseGenericDaoiBatis<T, PK> : IGenericDao<T, PK>
    {
        /// <summary>
        /// Statement ids appended to SqlmapNamespace, so the sql map must define statements with
        /// exactly these names. The fields are static in a generic class and not readonly, so
        /// assigning one changes it for every DAO with the same T and PK.
        /// </summary>
        public static string SQLID_INSERT = "insert";

        public static string SQLID_UPDATE = "update";

        public static string SQLID_UPDATE_PARAM = "updateByParam";

        public static string SQLID_DELETE = "remove";

        public static string SQLID_DELETE_PARAM = "removeByParam";

        public static string SQLID_SELECT = "findAll";

        public static string SQLID_SELECT_PK = "findById";

        public static string SQLID_SELECT_PARAM = "findByParam";

        public static string SQLID_COUNT = "count";

        /// <summary>
        /// Empty in the base class, which yields statement names such as ".insert". Derived
        /// constructors are expected to set it.
        /// </summary>
        protected string SqlmapNamespace { get; set; }

        /// <summary>
        /// Must be assigned before any data method is called; every method dereferences it.
        /// </summary>
        public ISqlMapper SqlMapper
        {
            get;
            set;
        }

        #region private function

        /// <summary>
        /// 根据配置参数获取SQL语句
        /// </summary>
        /// <param name="statementName"></param>
        /// <param name="paramObject"></param>
        /// <returns></returns>
        private string GetRuntimeSql(string statementName, object paramObject)
        {
            // Builds the prepared SQL text for a statement and parameter object. Any failure
            // returns a message string in place of the SQL rather than throwing, so callers cannot
            // tell the two apart by type.
            string sql = string.Empty;
            try
            {
                // The statement name is used as given, not passed through GetStatement.
                IMappedStatement mStatement = SqlMapper.GetMappedStatement(statementName);
                // A request scope needs the local session, so a connection is opened when no
                // session is active.
                if (!SqlMapper.IsSessionStarted)
                {
                    SqlMapper.OpenConnection();
                }
                RequestScope request = mStatement.Statement.Sql.GetRequestScope(mStatement, paramObject, SqlMapper.LocalSession);
                sql = request.PreparedStatement.PreparedSql;
            }
            catch (Exception ex)
            {
                sql = "获取SQL语句出现异常:" + ex.Message;
            }
            return sql;
        }

        #endregion
        #region Public Constructors

        public BaseGenericDaoiBatis()
        {
            SqlmapNamespace = "";
        }

        /// <summary>
        /// 获取SQL语句
        /// </summary>
        /// <param name="operation">SQL语句标识</param>
        protected string GetStatement(string operation)
        {
            // E.g. namespace "X.UriCacheItem" and "findById" give "X.UriCacheItem.findById".
            return this.SqlmapNamespace + "." + operation;
        }
        #endregion
        #region IGenericDao interface

        /// <summary>
        /// Insert an object into the database
        /// 
        /// @param entity the object to save
        /// </summary>
        public void Insert(T entity)
        {
            try
            {
                // Every data method wraps any failure in IBatisNetException, with the full
                // statement name in the message and the original exception as inner.
                SqlMapper.Insert(GetStatement(SQLID_INSERT), entity);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_INSERT) + "' for insert.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Update an object that exists in the database
        /// 
        /// @param entity the object to update
        /// @return true if updated successfully, false otherwise
        /// </summary>
        public bool Update(T entity)
        {
            try
            {
                int updatedRecords = SqlMapper.Update(GetStatement(SQLID_UPDATE), entity);
                // True only when at least one row changed; zero affected rows is reported as
                // false, not as an error.
                return updatedRecords > 0;
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_UPDATE) + "' for Update.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public bool Update(object param)
        {
            try
            {
                // Uses "updateByParam". A call whose argument is of type T binds to Update(T)
                // instead, which runs "update".
                int updatedRecords = SqlMapper.Update(GetStatement(SQLID_UPDATE_PARAM), param);
                return updatedRecords > 0;
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_UPDATE_PARAM) + "' for Update.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Delete an object from the persistent storage
        /// 
        /// @param id the identifier (primary key) of the object to remove
        /// @return true if updated successfully, false otherwise
        /// </summary>
        public bool Delete(PK id)
        {
            try
            {
                // With PK = string, any string argument binds to this overload and runs "remove",
                // not "removeByParam".
                int deletedRecords = SqlMapper.Delete(GetStatement(SQLID_DELETE), id);
                return deletedRecords > 0;
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                "Error executing query '" + GetStatement(SQLID_DELETE) + "' for Delete.  Cause: " + ex.Message,
                ex);
            }
        }

        /// <summary>
        /// 根据参数进行删除
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public bool Delete(object param)
        {
            try
            {
                int deletedRecords = SqlMapper.Delete(GetStatement(SQLID_DELETE_PARAM), param);
                return deletedRecords > 0;
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_DELETE_PARAM) + "' for Delete.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// 计算记录数
        /// </summary>
        /// <returns></returns>
        public int Count()
        {
            try
            {
                // Both Count overloads run the same "count" statement; this one passes a null
                // parameter.
                return SqlMapper.QueryForObject<int>(GetStatement(SQLID_COUNT), null);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_COUNT) + "' for Count.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        ///   计算记录数
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public int Count(object param)
        {
            try
            {
                return SqlMapper.QueryForObject<int>(GetStatement(SQLID_COUNT),param);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_COUNT) + "' for Count.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Retireve an object from the persistent storage according to its identifier
        /// 
        /// @param id the identifier (primary key) of the object to retrieve
        /// @return the retrieved persistent object
        /// </summary> 
        public T SelectById(PK id)
        {
            try
            {
                return SqlMapper.QueryForObject<T>(GetStatement(SQLID_SELECT_PK), id);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_SELECT_PK) + "' for SelectById.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// 获取数据列表
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public IList<T> Select(object param)
        {
            try
            {
                return SqlMapper.QueryForList<T>(GetStatement(SQLID_SELECT_PARAM), param);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_SELECT_PARAM) + "' for SelectByParam.  Cause: " + ex.Message,
                    ex);
            }
        }

        /// <summary>
        /// Get a list of all objects in the persistent storage
        /// 
        /// @return a list of all persistent objects in the data storage
        /// </summary>
        public IList<T> Select()
        {
            try
            {
                // A null parameter runs "findAll" with no filter.
                return SqlMapper.QueryForList<T>(GetStatement(SQLID_SELECT),null);
            }
            catch (Exception ex)
            {
                throw new IBatisNetException(
                    "Error executing query '" + GetStatement(SQLID_SELECT) + "' for Select.  Cause: " + ex.Message,
                    ex);
            }
        }

        #endregion

    }
}
