/*
 * Generic data-access contract for entity T keyed by PK: insert, update, delete, count and select,
 * by key or by a loosely typed param object.
 */
using System.Collections.Generic;

namespace Evviria.WebReader.Common.Dao
{
    /// <summary>
    /// 通用数据访问接口
    /// </summary>
    public interface IGenericDao<T, PK>
    {
        void Insert(T entity);

        bool Update(T entity);

        bool Update(object param);

        bool Delete(PK id);

        bool Delete(object param);

        int Count();

        int Count(object param);

        T SelectById(PK id);

        IList<T> Select(object param);

        IList<T> Select();
    }
}
