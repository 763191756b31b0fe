/*
 * Contract for storing tasks. Every method returns a bool, and tasks come back through out or ref
 * parameters.
 */
using System.Collections;

namespace Evviria.WebReader.Common
{
    /// <summary>
    /// 任务存取接口
    /// </summary>
    public interface ITaskStore
    {
        bool AddNewTask(string taskDescription, int taskState, string taskHash, int taskType, bool enableRetry, string processServerUrl, string localCachePath, out BaseTask newTask);

        bool GetTaskByDescription(string TaskDescription, ref BaseTask[] tasks);

        bool GetRetryTaskList(int maxRetryTimes, int expireTimeInSecond, int topNum, int faileTaskState, out BaseTask[] tasks);

        bool GetTaskList(Hashtable param, out BaseTask[] tasks);

        bool UpdateTask(BaseTask task);

        /// <summary>
        /// Takes the task's earlier state as well, like the oldTaskState overload of
        /// IConversionTaskDao.UpdateTask.
        /// </summary>
        bool UpdateTask(BaseTask task, int oldTaskState);

        bool RemoveTask(BaseTask task);

        /// <summary>
        /// The existence answer comes back in the ref flag, separate from the bool result.
        /// </summary>
        bool IsTaskExsit(string TaskDescription, ref bool isExsit);
    }
}
