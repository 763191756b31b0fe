#region using
using System;
using System.Collections.Generic;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Dao.IBatis.Mssql;
using Evviria.WebReader.Common.Dao.IBatis;
using Evviria.WebReader.Dao;
using Evviria.WebReader.Model;
using Evviria.WebReader.Conversion.Framework;
using IBatisNet.DataMapper;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using System.Collections;
#endregion
namespace Evviria.WebReader.MSSql.Dao
{
    /// <summary>
    /// The implemetation of IConversionTaskDao for Mssql DB, which is based on iBatis framework.
    /// </summary> 
    public class ConversionTaskDao : GenericDaoiBatis<ConversionTask,string>, IConversionTaskDao
    {
        #region DAO methods

        /// <summary>
        /// Add a new task to queue when a new conversion request is processed. 
        /// </summary> 
        /// <param name="newTask">Task to be added to ConversionTask.</param>
        public bool AddTask(ConversionTask newTask)
        {
            // A null task is a caller error and throws. Database exceptions are logged and
            // reported as false.
            if (newTask == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                Insert(newTask);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while adding task.", ex);
                return false;
            } 
        }
        
        /// <summary>
        /// Get the tasks which match the given task description.
        /// </summary>
        /// <param name="TaskDescription">Description of the task.</param>
        public IList<ConversionTask> GetTask(string TaskDescription)
        {
            // The key must match the parameter name used by the mapped select statement. A null
            // description is still added as a parameter.
            Hashtable pars = new Hashtable();
            pars.Add("TaskDescription", TaskDescription);

            return Select(pars);
        }

        /// <summary>
        /// Get the tasks which match the given query parameters.
        /// </summary>
        /// <param name="param">Query parameters.</param>
        public IList<ConversionTask> GetTaskList(Hashtable param)
        {
            // The table is passed to the mapped select unchanged, so its keys must match that
            // statement's parameter names.
            return Select(param);
        }

        /// <summary>
        /// Get the tasks which the handlers failed to complete. 
        /// </summary>
        /// <param name="maxRetryTimes">Max retry times, if retried to limit number,the task will be thrown by the conversion server.</param>
        /// <param name="expireTimeInSecond">Timeout of the loss activity in second when calling the conversion services.</param>
        /// <param name="topNum">Top number count while get failed tasks to retry.</param>
        /// <param name="faileTaskState">The state FAILED.</param>
        public IList<ConversionTask> GetRetryTaskList(int maxRetryTimes, int expireTimeInSecond, int topNum, int faileTaskState)
        {
            Hashtable pars = new Hashtable();

            // These keys, spelled as they are, must match the parameter names the mapped retry
            // query reads.
            pars.Add("OldEnableRetryWihleFailed", true);
            pars.Add("MaxRetryTimes", maxRetryTimes);
            pars.Add("ExpireTimeInSecond", expireTimeInSecond);
            pars.Add("TopNum", topNum);
            pars.Add("FailedTaskState", faileTaskState);

            return Select(pars);
        }


        /// <summary>
        /// Update the task state. 
        /// </summary>
        /// <param name="task">Task to be updated.</param>
        public bool UpdateTask(ConversionTask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Same contract as AddTask: a null task throws, and other failures return false.
                return Update(task);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while updating task.", ex);
                return false;
            }
        }


        /// <summary>
        /// Update the task state according to the oldTaskState.
        /// </summary>
        /// <param name="task">Task to be updated.</param>
        /// <param name="oldTaskState">Old state of the task, if the table's new state doesn't equal the oldTaskState, 
        /// then it means other retry thread is operating this task, so this operation will fail.</param>
        public bool UpdateTask(ConversionTask task, int oldTaskState)
        {
            if (task == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // The Old* entries are the match condition. As the parameter description states,
                // the update fails if the stored state no longer equals oldTaskState, so two retry
                // threads cannot both claim a task. OldTaskID and OldTaskDescription take the
                // task's own values, so this call never changes the ID or the description.
                Hashtable hash = new Hashtable();
                hash.Add("TaskID", task.TaskID);
                hash.Add("TaskState", task.TaskState);
                hash.Add("AddedDate", task.AddedDate);
                hash.Add("ClosedDate", task.ClosedDate);
                hash.Add("TaskDescription", task.TaskDescription);
                hash.Add("LastActivedTime", task.LastActivedTime);
                hash.Add("TaskHash", task.TaskHash);
                hash.Add("RetryedTimes", task.RetryedTimes);
                hash.Add("EnableRetryWihleFailed", task.EnableRetryWihleFailed);
                hash.Add("TaskType", task.TaskType);
                hash.Add("ProcessServerUrl", task.ProcessServerUrl);
                
                hash.Add("LocalCachePath", task.LocalCachePath);
                
                hash.Add("OldTaskID", task.TaskID);
                hash.Add("OldTaskDescription", task.TaskDescription);                
                hash.Add("OldTaskState", oldTaskState);

                return Update(hash);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while updating task.", ex);
                return false;
            }
        }

        /// <summary>
        /// Delete the task according to its task ID.
        /// </summary>
        /// <param name="task">Task to be removed.</param>
        public bool RemoveTask(ConversionTask task)
        {
            if (task == null)
            {
                throw new ArgumentNullException();
            }

            try
            {
                // Deletes by TaskID only; the other fields of the task play no part.
                return Delete(task.TaskID);
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while removing task.", ex);
                return false;
            }
        }
        #endregion
    }
}
