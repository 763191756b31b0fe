/*
 * Data access for ConversionTask entries keyed by string. It adds task-specific add, lookup,
 * update and remove methods to the generic contract.
 */
using System.Collections;
using System.Collections.Generic;
using Evviria.WebReader.Common.Dao;
using Evviria.WebReader.Model;

namespace Evviria.WebReader.Dao
{
    public interface IConversionTaskDao : IGenericDao<ConversionTask, string>
    {
        /// <summary>
        /// 添加新的任务
        /// </summary>
        /// <param name="newTask">新任务对象</param>
        /// <returns>true成功，否则失败</returns>
        bool AddTask(ConversionTask newTask);

        /// <summary>
        /// 根据任务描述查找
        /// </summary>
        IList<ConversionTask> GetTask(string TaskDescription);


        /// <summary>
        /// Filters arrive in a Hashtable, as in ITaskStore.GetTaskList.
        /// </summary>
        IList<ConversionTask> GetTaskList(Hashtable param);

        /// <summary>
        /// The parameters match ITaskStore.GetRetryTaskList one for one. The DAO returns a list
        /// where the store hands out an array through an out parameter.
        /// </summary>
        IList<ConversionTask> GetRetryTaskList(int maxRetryTimes, int expireTimeInSecond, int topNum, int faileTaskState);

        /// <summary>
        /// 更新任务
        /// </summary>
        bool UpdateTask(ConversionTask task);

        /// <summary>
        /// 更新任务,增加乐观锁。如果任务状态未发生过变化则更新.
        /// </summary>
        bool UpdateTask(ConversionTask task, int oldTaskState);

        /// <summary>
        /// 移除任务
        /// </summary>
        bool RemoveTask(ConversionTask task);
    }
}
