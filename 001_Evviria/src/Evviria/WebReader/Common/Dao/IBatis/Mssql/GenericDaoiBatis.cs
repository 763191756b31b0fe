/*
 * Gives the base DAO a default statement namespace: this generic class's full name, with the arity
 * suffix after the backtick removed, plus the entity type name.
 */
using System;
using Evviria.WebReader.Common.Dao.Impl;

namespace Evviria.WebReader.Common.Dao.IBatis.Mssql
{
    public class GenericDaoiBatis<T, PK> : BaseGenericDaoiBatis<T, PK>
    {
        public GenericDaoiBatis()
            : base()
        {
            string daoTypeName = typeof(GenericDaoiBatis<T, PK>).FullName.Split('`')[0];
            SqlmapNamespace = daoTypeName + "." + typeof(T).Name;//设置默认
        }
    }
}
