/*
 * Implements ITaskStore over an injected IConversionTaskDao, turning ConversionTask lists from the
 * DAO into BaseTask arrays and boolean success flags. Tasks are looked up by their description.
 * AddNewTask checks for an existing task with the same description and refuses a duplicate while
 * that task is younger than a configured expiry; otherwise it builds a fresh ConversionTask with a
 * new GUID and stores it. The update and remove methods accept only ConversionTask instances and
 * return false for anything else. conversionTaskDao must be set before any member is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Linq;

using Evviria.WebReader.Common;
using Evviria.WebReader.Dao;
using Evviria.WebReader.Model;

namespace Evviria.WebReader.MSSql.Dao
{
    public class MSSqlTaskStore : ITaskStore{
        /// <summary>
        /// Must be assigned before use, because every method that reaches the DAO dereferences it
        /// without a null check.
        /// </summary>
        public IConversionTaskDao conversionTaskDao { get; set; }

        #region ITaskStore Members

        /// <summary>
        /// Returns false without storing anything when a task with the same description was added
        /// less than the expiry ago, and newTask is then null. Only the first task the DAO returns
        /// for the description is checked.
        /// </summary>
        public bool AddNewTask(string taskDescription, int taskState,string taskHash,int taskType,bool enableRetry,string processServerUrl,string localCachePath,out BaseTask newTask)
        {
            newTask = null;
            IList<ConversionTask> tasks = conversionTaskDao.GetTask(taskDescription);
            if (tasks.Count > 0)
            {
                ConversionTask existTask = tasks[0];
                if (existTask != null)
                {
                    TimeSpan ts = DateTime.UtcNow - existTask.AddedDate;
                    // The setting is read as milliseconds and cut to whole seconds. The default
                    // 40*60*1000 = 2,400,000 ms gives 2,400 s, so a duplicate added 1,000 s ago is
                    // rejected and one added 3,000 s ago is not.
                    int expirationtimeInMs = Config.GetValue<int>("Evviria_TaskExpirationInSecond", 40 * 60 * 1000); //default:40 mins.
                    int expirationtimeInS = expirationtimeInMs / 1000;
                    if (ts.TotalSeconds < expirationtimeInS)
                    {
                        Logger.Warn("Same task is already exists(Task description:" + existTask.TaskDescription + ").");
                        return false;
                    }

                    //remove the expired task unless it may be retried.
                    if (!existTask.EnableRetryWihleFailed)
                    {
                        // An expired task with retry enabled is left in place, and the new task is
                        // still added, so the store can then hold two tasks with the same
                        // description.
                        RemoveTask(existTask);
                    }
                }
            }
            
            ConversionTask task = new ConversionTask();
            task.TaskDescription = taskDescription;
            task.TaskState = taskState;
            task.TaskID = Guid.NewGuid().ToString();
            task.AddedDate = DateTime.UtcNow;
            // ClosedDate starts at SqlDateTime.MinValue rather than DateTime.MinValue, which the
            // SQL Server datetime type cannot hold.
            task.ClosedDate = (DateTime)SqlDateTime.MinValue;
            task.LastActivedTime = DateTime.UtcNow;
            task.RetryedTimes = 0;
            task.TaskHash = taskHash;
            task.TaskType = taskType;            
            task.EnableRetryWihleFailed = enableRetry;
            task.ProcessServerUrl = processServerUrl;
            task.LocalCachePath = localCachePath;
            
            // newTask is set only when the DAO reports that the insert succeeded.
            if (conversionTaskDao.AddTask(task))
            {                    
                newTask = task;
                return true;
            }
            
            return false;
        }

        /// <summary>
        /// Passes all filters straight to the DAO and returns false, with tasks null, when the DAO
        /// finds nothing. The array holds the DAO's ConversionTask objects and is assigned as
        /// BaseTask[] through array covariance.
        /// </summary>
        public bool GetRetryTaskList(int maxRetryTimes, int expireTimeInSecond, int topNum, int faileTaskState, out BaseTask[] tasks)
        {
            tasks = null;
            IList<ConversionTask> taskList = conversionTaskDao.GetRetryTaskList(maxRetryTimes, expireTimeInSecond, topNum, faileTaskState);

            if (taskList.Count <= 0)
            {
                return false;
            }

            tasks = taskList.ToArray();

            return true;
        }

        /// <summary>
        /// Same contract as GetRetryTaskList, with the filter passed as an untyped Hashtable that
        /// the DAO interprets.
        /// </summary>
        public bool GetTaskList(Hashtable param, out BaseTask[] tasks)
        {
            tasks = null;
            IList<ConversionTask> taskList = conversionTaskDao.GetTaskList(param);

            if (taskList.Count <= 0)
            {
                return false;
            }

            tasks = taskList.ToArray();

            return true;
        }

        /// <summary>
        /// Unlike the other getters, tasks is a ref parameter that is left untouched when the
        /// description is empty or no task matches, so callers should check the return value before
        /// reading it.
        /// </summary>
        public bool GetTaskByDescription(string TaskDescription, ref BaseTask[] tasks)
        {
            if (string.IsNullOrEmpty(TaskDescription))
            {
                return false;
            }

            IList<ConversionTask> taskList = conversionTaskDao.GetTask(TaskDescription);

            if (taskList.Count <= 0)
            {
                return false;
            }

            tasks = taskList.ToArray();
            
            return true;
        }

        public bool UpdateTask(BaseTask task)
        {
            if (task == null)
            {
                return false;
            }

            ConversionTask conversionTask = task as ConversionTask;            
            if (conversionTask == null)
            {
                return false;
            }            

            return conversionTaskDao.UpdateTask(conversionTask);
        }

        /// <summary>
        /// Same as UpdateTask(BaseTask), but also hands oldTaskState to the DAO, which decides how
        /// it is used.
        /// </summary>
        public bool UpdateTask(BaseTask task, int oldTaskState)
        {
            if (task == null)
            {
                return false;
            }

            ConversionTask conversionTask = task as ConversionTask;            
            if (conversionTask == null)
            {
                return false;
            }

            return conversionTaskDao.UpdateTask(conversionTask,oldTaskState);
        }

        /// <summary>
        /// Also called by AddNewTask to clear an expired duplicate that has retry disabled.
        /// </summary>
        public bool RemoveTask(BaseTask task)
        {
            if (task == null)
            {
                return false;
            }

            ConversionTask conversionTask = task as ConversionTask;            
            if (conversionTask == null)
            {
                return false;
            }            

            return conversionTaskDao.RemoveTask(conversionTask);
        }

        /// <summary>
        /// The return value only says whether the lookup ran. It is false for an empty description
        /// and true otherwise, and isExsit carries the actual answer.
        /// </summary>
        public bool IsTaskExsit(string TaskDescription, ref bool isExsit)
        {
            isExsit = false;
            if (string.IsNullOrEmpty(TaskDescription))
            {
                return false;
            }

            IList<ConversionTask> taskList = conversionTaskDao.GetTask(TaskDescription);

            if (taskList.Count > 0)
            {
                isExsit = true;
            }

            return true;
        }
        #endregion
    }
}
