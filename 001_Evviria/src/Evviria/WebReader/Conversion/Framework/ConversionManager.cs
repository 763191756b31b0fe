/*
 * Queues document conversion requests, keeps a shared count of conversions in flight, and runs
 * timed upkeep jobs over the task store and the local cache folder. A request goes from
 * ProcessRequest to BeginProcessRequest, which runs the request's pre-processing and then
 * TryAddRequest. TryAddRequest checks and raises the count under one lock, may record a task in
 * the store, and calls BeginConversion, which runs the handler on the fast pool and then the
 * post-processing. UpdateTask and RemoveTask lower the count again when a task ends. Three timers
 * retry failed or expired tasks, copy finished cache folders into the cache store provider, and
 * delete failed or old cache folders.
 */
#region

using System;
using System.Collections;
using System.Text;
using System.Threading;
using System.IO;
using System.Timers;
using Amib.Threading;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Envrionment;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using Timer = System.Timers.Timer;

#endregion

namespace Evviria.WebReader.Conversion.Framework
{
    /// <summary>
    ///   Represent the conversion manager
    /// </summary>
    public class ConversionManager
    {
        #region Local Fields

        /// <summary>
        /// The slow pool takes work queued through EqueueConvertTask; the fast pool runs the main
        /// conversion handler in BeginConversion.
        /// </summary>
        private SmartThreadPool _SlowThreadPool;
        private SmartThreadPool _FastThreadPool;
        private readonly IConversionServiceEnvrionment _envrionment;
        /// <summary>
        /// Upper bound on _currentQueueItemCount; TryAddRequest and the retry job refuse new work
        /// once the count reaches it.
        /// </summary>
        private int _maxQueuedConversions;
        /// <summary>
        /// Lock object guarding _currentQueueItemCount; the constructor reads it from QueueSync
        /// once, and every lock block in this class uses this stored instance.
        /// </summary>
        private object _queueSync;
        /// <summary>
        /// Raised in TryAddRequest and the retry job, lowered in RemoveTask and in UpdateTask for
        /// the Failed and ReadyToSyncToDataBase states.
        /// </summary>
        private int _currentQueueItemCount;              // Task in the thread pool, not include task saving in store.
        private ITaskStore _taskStore;
        private Timer _taskJobTimer;
        private Timer _SyncCacheTimer;
        private Timer _RemoveUnUsedCacheTimer;
        /// <summary>
        /// Set while the sync job runs, and a timer tick that finds it set returns without work;
        /// _RemoveUnusedCacheTimerStart plays the same role for the removal job.
        /// </summary>
        private bool _SyncCacheStart;
        private bool _RemoveUnusedCacheTimerStart;
        private int _maxRetryTimes;                     // Max number of tyries of failed tasks.
        /// <summary>
        /// Read from configuration in milliseconds and divided by 1000 in the constructor, so it
        /// holds whole seconds.
        /// </summary>
        private int _expireTimeInSecond;                // Task expiration time in second, overtimed task will be retried.
        private int _topFailedOrTimeoutTaskNum;         // Only a maximum of top n failed or timmed-out tasks will be retried.
        private Uri _serverUri;
        private string _localCacheRootPath;		    // Root path of extracted local cache which will be synchronized to the cache store.
        #endregion

        #region Ctor

        /// <summary>
        ///   Initializes a new instance of the 
        ///   <see cref = "ConversionManager" />
        ///   class.
        /// </summary>
        /// <param name = "envrionment">
        ///   IConversionServiceEnvrionment.
        /// </param>
        public ConversionManager(IConversionServiceEnvrionment envrionment, ITaskStore tastStore, Uri serverUri)
        {
            // serverUri is not checked here, but the timer jobs and TryAddRequest call ToString on
            // it, so they need it set.
            if (envrionment == null || tastStore == null)
            {
                throw new ArgumentNullException();
            }
            _SyncCacheStart = false;
            _RemoveUnusedCacheTimerStart = false;
            _serverUri = serverUri;
            _taskStore = tastStore;
            _queueSync = QueueSync;
            _currentQueueItemCount = 0;

            _envrionment = envrionment;
            _maxQueuedConversions = _envrionment.MaxQueuedConversions;
            var idleTimeout = _envrionment.ThreaPoolIdleTimeout;
            var maxThreads = _envrionment.ThreaPoolMaxWorkerThreads;
            var minThreads = _envrionment.ThreaPoolMinWorkerThreads;
            _localCacheRootPath = Config.GetValue<String>("Evviria_PDF_DOC_SAVE_PATH", @"C:\EvviriaWebReaderCache\");
            // Makes sure the root ends with a separator so day folders can be appended directly: a
            // configured root without a trailing separator gets "/" appended, while the default
            // already ends with a backslash and is kept.
            if (!_localCacheRootPath.EndsWith("/") && !_localCacheRootPath.EndsWith("\\"))
            {
                _localCacheRootPath += "/";
            }
            // Both pools are started here, so work can be queued as soon as the constructor
            // returns; they share the idle timeout but take separate thread limits.
            _FastThreadPool = new SmartThreadPool(idleTimeout, maxThreads, minThreads);
            _FastThreadPool.Start();
            _SlowThreadPool = new SmartThreadPool(idleTimeout, _envrionment.SlowThreaPoolMaxWorkerThreads, _envrionment.SlowThreaPoolMinWorkerThreads);
            _SlowThreadPool.Start();
            
            _maxRetryTimes = Config.GetValue<int>("Evviria_MaxTaskRetryTimes", 5);
            _expireTimeInSecond = Config.GetValue<int>("Evviria_TaskExpirationInSecond", 600000);		// default : 600s
            // Integer division: the default 600000 ms gives 600 s, and any value under 1000 ms
            // gives 0.
            _expireTimeInSecond = _expireTimeInSecond/1000;                                                 // Convert ms to s.
            _topFailedOrTimeoutTaskNum = Config.GetValue<int>("Evviria_TopFailedOrTimeoutTaskNum", 5);
            var interTime = Config.GetValue<int>("Evviria_TaskListJobIntervalTime", 1200000); // Default : 20 min

            // AutoReset makes each timer fire repeatedly; Elapsed handlers run on pool threads and
            // can overlap, which is why the sync and removal jobs guard themselves with a start
            // flag.
            _taskJobTimer = new Timer(interTime);
            _taskJobTimer.Elapsed += TaskJobTimerElapsed;
            _taskJobTimer.AutoReset = true;
            _taskJobTimer.Enabled = true;

            int IntervalTime = 1800000; // Default : 30 min
            _SyncCacheTimer = new Timer(IntervalTime);
            _SyncCacheTimer.Elapsed += SyncCacheJobTimerElapsed;
            _SyncCacheTimer.AutoReset = true;
            _SyncCacheTimer.Enabled = true;

            // 1000 * 3600 * 6 ms is 21600000 ms, so the removal job runs every six hours.
            _RemoveUnUsedCacheTimer = new Timer(1000 * 3600 * 6);
            _RemoveUnUsedCacheTimer.Elapsed += RemoveUnUsedCacheTimerJob;
            _RemoveUnUsedCacheTimer.AutoReset = true;
            _RemoveUnUsedCacheTimer.Enabled = true;

            Logger.Info("Conversion manager is starting.");
        }

        /// <summary>
        /// Gets the expiration time of conversion task in seconds.
        /// </summary>
        /// <returns>Seconds;</returns>
        public int GetTaskExpirationInSeconds()
        {
            return _expireTimeInSecond;
        }

        /// <summary>
        /// Whether a path lies inside the local cache root, the one folder the service hands files from.
        /// </summary>
        public bool IsLocalCachePath(string path)
        {
            // Both sides go through Path.GetFullPath, so relative segments are resolved before the
            // prefix test, which is ordinal and therefore case-sensitive.
            return Path.GetFullPath(path).StartsWith(Path.GetFullPath(_localCacheRootPath), StringComparison.Ordinal);
        }
        /// <summary>
        /// BeginConversion
        /// </summary>
        /// <param name="request">
        /// AbstractConversionRequest
        /// </param>
        public void BeginConversion(AbstractConversionRequest request, BaseTask conversionTask, out ConversionResponse response)
        {
            PDFConversionHandler handler = new PDFConversionHandler();
            TaskContext context = new TaskContext(request, this, conversionTask);
            // GetResult blocks until the handler finishes on the fast pool, so the calling thread
            // waits through the whole conversion and this method returns only after the conversion
            // and its post-processing are both done.
            IWorkItemResult result = _FastThreadPool.QueueWorkItem(handler.DoConversion, context);
            response = (ConversionResponse)result.GetResult();
            
            // Post-processing receives the state of the conversion response and is also awaited
            // through EndInvoke before the method returns.
            AbstractConversionRequest.PostProcessingDelegate postDelegate = request.DoPostProcessing;
            IAsyncResult postAsyncResult = postDelegate.BeginInvoke(response.State, null, null, null);
            postDelegate.EndInvoke(postAsyncResult);
        }

        /// <summary>
        /// Enqueue conversion task for generation thumbnail
        /// </summary>
        /// <param name="callback">
        /// WorkItemCallback delegate
        /// </param>
        /// <param name="context">
        /// TaskContext
        /// </param>
        /// <returns>
        /// IWorkItemResult
        /// </returns>
        public IWorkItemResult EqueueConvertTask(WorkItemCallback callback, object context)
        {
            // Returns as soon as the work is queued on the slow pool; the caller waits on the
            // IWorkItemResult if it needs the outcome.
            return _SlowThreadPool.QueueWorkItem(callback, context);
        }

        /// <summary>
        /// Remove the failed tasks' cache and the old cache folders periodically
        /// </summary>
        public void RemoveUnUsedCacheTimerJob(object source, ElapsedEventArgs e)
        {
            // Skips this tick when the previous run is still marked as running; the finally block
            // below clears the flag on every exit, including the early return.
            if (_RemoveUnusedCacheTimerStart)
            {
                return;
            }
            _RemoveUnusedCacheTimerStart = true;
            Logger.Info("Begin to remove unused cache.");
            try
            {
                // Asks the store for this server's failed tasks that have used up their retries
                // and allow retry on failure. The loop then re-checks state and retry count on
                // each returned task, and also requires a GetDocMainfest task with a hash.
                Hashtable conditions = new Hashtable();

                conditions.Add("ProcessServerUrl", _serverUri.ToString());
                conditions.Add("TaskState", (int)ConversionState.Failed);
                conditions.Add("RetryedTimes", _maxRetryTimes);
                conditions.Add("EnableRetryWihleFailed", 1);
                BaseTask[] failedTasks = null;
                if (!_taskStore.GetTaskList(conditions, out failedTasks))
                {
                    return;
                }
                for (int i = 0; i < failedTasks.Length; i++)
                {
                    BaseTask task = failedTasks[i];
                    if (task.TaskType == (int)ConversionType.GetDocMainfest && !String.IsNullOrEmpty(task.TaskHash) && task.TaskState == (int)ConversionState.Failed && task.RetryedTimes == _maxRetryTimes)
                    {
                        try
                        {
                            // A task whose folder is already gone stays in the store; only an
                            // existing folder is deleted together with its task. A failure on one
                            // task is logged and the loop moves on.
                            if (Directory.Exists(task.LocalCachePath))
                            {
                                Directory.Delete(task.LocalCachePath, true);
                                _taskStore.RemoveTask(task);
                                Logger.Info(String.Format("Failed conversion task({0}) has been removed.", task.TaskDescription));
                            }
                        }
                        catch (Exception ex)
                        {
                            String message = String.Format("Unexpected exception while remove failed conversion task({0}).", task.TaskDescription);
                            Logger.Error(message, ex);
                        }
                    }
                }
                // We also need to remove the unused cache folder.
                DirectoryInfo dirInfo = new DirectoryInfo(_localCacheRootPath);
                // Every direct subfolder of the cache root is examined, and these include the day
                // folders GenerateLocalCachePath creates. One created more than 10 days before now
                // is deleted with all its contents. If the root itself is missing, GetDirectories
                // throws and the outer catch logs it.
                DirectoryInfo[] subFolders = dirInfo.GetDirectories();
                foreach (var subFold in subFolders)
                {
                    if (subFold.Exists)
                    {
                        // We will remove the folder which is created before 10 days.
                        if ((DateTime.UtcNow - subFold.CreationTimeUtc).TotalDays > 10)
                        {
                            string deleteFolder = subFold.FullName;
                            subFold.Delete(true);
                            Logger.Info("Unused cache path (" + deleteFolder + ") has been deleted.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while removing unused cache.", ex);
                return;
            }
            finally
            {
                _RemoveUnusedCacheTimerStart = false;
                Logger.Info("End of removing unused cache.");
            }
        }

        /// <summary>
        /// Synchronize the cache to the cache store provider periodically
        /// </summary>
        public void SyncCacheJobTimerElapsed(object source, ElapsedEventArgs e)
        {
            // Same guard as the removal job: a tick that finds the flag set returns without work,
            // and the finally block below resets it.
            if (_SyncCacheStart)
            {
                return;
            }
            _SyncCacheStart = true;

            Logger.Info("Begin to synchronize local cache to database.");
            try
            {
                // Selects this server's tasks whose conversion output is waiting in a local folder
                // to be copied into the cache store.
                Hashtable conditions = new Hashtable();
                conditions.Add("ProcessServerUrl", _serverUri.ToString());
                conditions.Add("TaskState", (int)ConversionState.ReadyToSyncToDataBase);
                BaseTask[] syncTasks = null;
                if (!_taskStore.GetTaskList(conditions, out syncTasks))
                {
                    return;
                }
                for (int j = 0; j < syncTasks.Length; j++)
                {
                    BaseTask task = syncTasks[j];

                    if (task.TaskType == (int)ConversionType.GetDocMainfest && !String.IsNullOrEmpty(task.TaskHash) && task.TaskState == (int)ConversionState.ReadyToSyncToDataBase)
                    {
                        // Three cases end a task without copying: its folder is gone, its document
                        // no longer exists in the document store, or the folder holds no files.
                        // Each of these removes the task so it is not selected again.
                        if (!Directory.Exists(task.LocalCachePath))
                        {
                            Logger.Warn("Local cache folder(" + task.LocalCachePath + ") does not exist.");
                            _taskStore.RemoveTask(task);
                            continue;
                        }
                        DirectoryInfo dirInfo = new DirectoryInfo(task.LocalCachePath);
                        var baseDoc = ReaderAppContext.DocStore.GetDocument(task.TaskHash);
                        if (baseDoc == null)
                        {
                            Logger.Warn("The document does not exist, removing cache folder:" + task.LocalCachePath + ".");
                            Directory.Delete(task.LocalCachePath, true);
                            _taskStore.RemoveTask(task);
                            continue;
                        }
                        FileInfo[] files = dirInfo.GetFiles();
                        if (files.Length <= 0)
                        {
                            Logger.Warn("Remove empty cache folder:" + task.LocalCachePath + ".");
                            Directory.Delete(task.LocalCachePath, true);
                            _taskStore.RemoveTask(task);
                            continue;
                        }
                        object token = null;
                        try
                        {
                            // BeginBatchInsert may change bGetWriteLock. A null token with the
                            // flag false discards the local files, the folder and the task; a null
                            // token with the flag still true skips the task and leaves it for a
                            // later run.
                            bool bGetWriteLock = true;
                            token = ReaderAppContext.CacheStoreProvider.BeginBatchInsert(baseDoc, true, ref bGetWriteLock);
                            if (token == null)
                            {
                                if (!bGetWriteLock)
                                {
                                    foreach (var file in files)
                                    {
                                        File.Delete(file.FullName);
                                    }
                                    Directory.Delete(task.LocalCachePath, true);
                                    _taskStore.RemoveTask(task);
                                }
                                continue;
                            }
                            // Each file is stored under the document version, an underscore and
                            // the file name; for example, version 3 and page1.png give
                            // "3_page1.png". Each file is deleted right after it is added, so a
                            // failure midway leaves locally only the files not yet stored.
                            foreach (var file in files)
                            {
                                StringBuilder sb = new StringBuilder();
                                sb.Append(baseDoc.Version);
                                sb.Append("_");
                                sb.Append(file.Name);
                                ReaderAppContext.CacheStoreProvider.AddItemToCache(baseDoc, sb.ToString(), File.ReadAllBytes(file.FullName), token);
                                File.Delete(file.FullName);
                            }

                            // The folder and the task are removed only after every file has been
                            // stored; an exception skips both, so the task is selected again on
                            // the next run.
                            Directory.Delete(task.LocalCachePath, true);
                            _taskStore.RemoveTask(task);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Unexpected exception while synchronizing cache.", ex);
                            continue;
                        }
                        finally
                        {
                            // Runs on every path, including the continue statements above, so each
                            // batch begun here is ended; on the null-token paths it is called with
                            // null.
                            ReaderAppContext.CacheStoreProvider.EndBatchInsert(token);
                        }
                    
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while synchronizing cache.", ex);
                return;
            }
            finally
            {
                _SyncCacheStart = false;
                Logger.Info("End of synchronizing local cache to database.");
            }
        }

        /// <summary>
        /// Get tasks from task store
        /// </summary>
        public void TaskJobTimerElapsed(object source, ElapsedEventArgs e)
        {
            BaseTask[] restartTasks = null;
            try
            {
                // Passes the retry limit, the expiry in seconds, the top-n count and the Failed
                // state to the store; a false return or an exception ends this tick.
                if (!_taskStore.GetRetryTaskList(_maxRetryTimes, _expireTimeInSecond, _topFailedOrTimeoutTaskNum, (int)ConversionState.Failed, out restartTasks))
                {
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting list of tasks to retry.", ex);
                return;
            }

            for (int i = 0; i < restartTasks.Length; i++)
            {
                BaseTask task = restartTasks[i];
                // Only GetDocMainfest tasks that have a hash and allow retry on failure are
                // restarted.
                if (task.EnableRetryWihleFailed && task.TaskType == (int)ConversionType.GetDocMainfest && !String.IsNullOrEmpty(task.TaskHash))
                {
                    int currState = task.TaskState;
                    // Tasks already in ReadyToSyncToDataBase are left for the cache sync job rather than
                    // converted again.
                    if (currState != (int)ConversionState.ReadyToSyncToDataBase)
                    {
                        // The task is reset to Pending with fresh timestamps and one more retry
                        // counted before the capacity check, but these changes reach the store
                        // only through UpdateTask below.
                        task.AddedDate = DateTime.UtcNow;
                        task.LastActivedTime = DateTime.UtcNow;
                        task.RetryedTimes = task.RetryedTimes + 1;
                        task.TaskState = (int)ConversionState.Pending;

                        lock (_queueSync)
                        {
                            // When the queue is full, the task is skipped for this tick; continue
                            // leaves the lock block, which releases the lock.
                            if (_currentQueueItemCount >= _maxQueuedConversions)
                            {
                                Logger.Info("The conversion queue is full(max:" + _maxQueuedConversions.ToString() + "), add task to the queue failed.");
                                continue;
                            }
                        }
                       
                        try
                        {
                            // The previous state is passed along with the task; the slot is
                            // counted and the conversion started only when the store accepts the
                            // update.
                            if (_taskStore.UpdateTask(task, currState))
                            {
                                lock (_queueSync)
                                {
                                    _currentQueueItemCount++;
                                }
                                Logger.Info("Restarting conversion task:" + task.TaskDescription + ".Current times of retries:" + task.RetryedTimes.ToString());
                                var document = ReaderAppContext.DocStore.GetDocument(task.TaskHash);
                                if (document == null)
                                {
                                    // No conversion is started, so the retry fails here and
                                    // UpdateTask gives back the slot counted above.
                                    task.TaskState = (int)ConversionState.Failed;
                                    UpdateTask(task);
                                    continue;
                                }
                                DocMainfestRequest request = new DocMainfestRequest(document, "", true, true);
                                ConversionTaskDelegate taskDelegate = new ConversionTaskDelegate(BeginConversion);
                                ConversionResponse response = null;
                                // BeginInvoke runs BeginConversion on another thread and this loop
                                // does not wait for it, so several retried conversions can run at
                                // once; the local response is never filled here.
                                taskDelegate.BeginInvoke(request, task, out response, null, null);
                            }
                        }
                        catch (Exception ex)
                        {
                            // An exception for one task is logged and the loop continues with the
                            // next.
                            Logger.Error("Unexpected exception while restarting task.", ex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Process method for converting request pages.
        /// Gets current request and configure async operation thread pool.
        /// </summary>
        /// <param name="request">Conversion request.</param>
        /// <returns>Conversion response.</returns>
        public ConversionResponse ProcessRequest(AbstractConversionRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }
            ConversionResponse result;
            try
            {
                IAsyncResult asyncResult = BeginProcessRequest(request, null, null);
                // BeginProcessRequest completes the result on each of its return paths, so
                // IsCompleted short-circuits the wait and no event is created; the timed wait
                // covers a result that is still running.
                if (asyncResult.IsCompleted || asyncResult.AsyncWaitHandle.WaitOne(_envrionment.ConversionRequestTimeout, false))
                {
                    // EndProcessRequest rethrows a stored exception, which the catch below turns
                    // into an Exception response unless it is fatal.
                    result = EndProcessRequest(asyncResult);
                }
                else
                {
                    String message = String.Format("Process conversion request timeout. QueryString:{0}", request.GetQueryString());
                    Logger.Info(message);

                    result = new ConversionResponse(ConversionState.RequestTimerout, FXPDFError.ERROR_UnKnown);
                }
            }
            catch (Exception ex)
            {
                // Fatal exceptions, as judged by ExceptionUtils, propagate to the caller; every
                // other exception becomes a response with the Exception state instead of being
                // thrown.
                if (ExceptionUtils.IsFatalException(ex))
                {
                    Logger.Error("Fatal exception while processing conversion request.", ex);
                    throw ex;
                }
                Logger.Error("Unexpected exception while processing conversion request.", ex);
                result = new ConversionResponse(ConversionState.Exception, FXPDFError.ERROR_Exception);
            }
            return result;
        }

        /// <summary>
        /// Method to start conversion.
        /// Adds conversion to queue.
        /// </summary>
        /// <param name="request">Conversion request.</param>
        /// <param name="callback">Async callback.</param>
        /// <param name="state"></param>
        /// <returns>IAsyncResult</returns>
        public IAsyncResult BeginProcessRequest(AbstractConversionRequest request, AsyncCallback callback, object state)
        {
            // A callback given here runs inside SetCompleted on this same thread, before this
            // method returns.
            AsyncResult<ConversionResponse> asyncResult = new AsyncResult<ConversionResponse>(callback, state);
            ConversionResponse response = null;
            try
            {
                if (request == null)
                {
                    return asyncResult.SetCompleted(new ArgumentNullException());
                }
                AbstractConversionRequest.PreProcessingDelegate preDelegate = request.DoPreProcessing;
                // Pre-processing starts through BeginInvoke, but EndInvoke waits for it at once,
                // so it finishes before any queue slot is taken; any state other than Success
                // completes the result without queuing.
                IAsyncResult preAsyncResult = preDelegate.BeginInvoke(null, null, null);
                ConversionState preState = preDelegate.EndInvoke(preAsyncResult);
                if (preState != ConversionState.Success)
                {
                    return asyncResult.SetCompleted(new ConversionResponse(preState, FXPDFError.ERROR_UnParsered));
                }
                // Failure and success both complete with the response TryAddRequest produced; a
                // failure only adds the warning, so callers tell them apart by the response state.
                if (!TryAddRequest(request, out response))
                {
                    String message = String.Format("Enqueue conversion request failed. Query string:{0}, conversion state:{1}.",
                                                    request.GetQueryString(), (int)response.State);
                    Logger.Warn(message);
                    return asyncResult.SetCompleted(response);
                }
                return asyncResult.SetCompleted(response);
            }
            catch (Exception ex)
            {
                String message = String.Format("Unexpected exception while processing conversion request. Query string:{0}.",
                                               request.GetQueryString());
                Logger.Error(message, ex);
                // Any exception, including one from pre-processing or the conversion, is logged
                // and reported as an Exception response rather than thrown.
                return asyncResult.SetCompleted(new ConversionResponse(ConversionState.Exception, FXPDFError.ERROR_Exception));
            }
        }

        /// <summary>
        /// Wait for conversion task.
        /// </summary>
        /// <param name="ar">IAsyncResult</param>
        /// <returns>ConversionResponse</returns>
        public ConversionResponse EndProcessRequest(IAsyncResult ar)
        {
            // Only results made by BeginProcessRequest are accepted. WaitForCompletion disposes
            // the result, so ending the same result twice throws ObjectDisposedException.
            AsyncResult<ConversionResponse> asyncResult = ar as AsyncResult<ConversionResponse>;
            if (asyncResult == null)
            {
                throw new ArgumentException("Unknown async result");
            }
            return asyncResult.WaitForCompletion();
        }

        #endregion

        private String GenerateLocalCachePath(String uniqueID)
        {
            // The path is the cache root, an eight-digit UTC year-month-day folder, a slash and
            // uniqueID. TryAddRequest passes the document version as uniqueID, so requests for the
            // same version on the same day share one folder.
            var datestr = DateTime.UtcNow.ToString("yyyyMMdd");
            StringBuilder pathBuilder = new StringBuilder();
            pathBuilder.Append(_localCacheRootPath);
            pathBuilder.Append(datestr);
            pathBuilder.Append("/");
            pathBuilder.Append(uniqueID);
            String localCacheRoot = pathBuilder.ToString();
            try
            {
                // A failure to create the folder is only logged; the path is returned anyway, so
                // callers receive it even when the folder does not exist.
                if (!Directory.Exists(localCacheRoot))
                {
                    Directory.CreateDirectory(localCacheRoot);
                }
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Unexpected exception while creating local cache path:{0}.", localCacheRoot);
                Logger.Error(errorMsg, ex);
            }
            return localCacheRoot;
        }

        private bool TryAddRequest(AbstractConversionRequest request, out ConversionResponse response)
        {
            BaseTask newTask = null;
            // The capacity check, the store insert and the increment all run under one lock, so
            // two calls here cannot both take the last slot; the conversion itself starts only
            // after the lock is released.
            lock (_queueSync)
            {
                if (_currentQueueItemCount >= _maxQueuedConversions)
                {
                    Logger.Warn("The conversion queue is full(max:" + _maxQueuedConversions.ToString() + "), add task to the queue failed.");
                    response = new ConversionResponse(ConversionState.ServiceBusy, FXPDFError.ERROR_UnParsered);
                    return false;
                }

                string baseDocHash = "";
                
                bool bAddToStore = false;
                string processServer = _serverUri.ToString();
                string LocalCachePath = "";
                // Only GetDocMainfest requests get a local cache folder and, depending on their
                // flags, a hash and a store flag; for other types the task is recorded with empty
                // strings and false.
                if (request.Type == ConversionType.GetDocMainfest)
                {
                    DocMainfestRequest docRequest = request as DocMainfestRequest;
                    if (docRequest.IsBatchCreateEnable)
                    {
                        baseDocHash = request.BaseDoc.GetDocHash();
                    }
                    
                    if (request.AddToCache)
                    {
                        bAddToStore = true;
                    }
                    LocalCachePath = GenerateLocalCachePath(docRequest.BaseDoc.Version);
                }

                // Without AddToCache no task is stored and newTask stays null, but the slot is
                // still counted.
                if (request.AddToCache)
                {
                    // If add new task to database failed, return false.
                    if (!_taskStore.AddNewTask(request.GetQueryString(), (int)ConversionState.Pending, baseDocHash, (int)request.Type, bAddToStore, 
						processServer, LocalCachePath, out newTask))
                    {
                        string message = string.Format("Add new conversion task to database failed. Query string:{0}.", request.GetQueryString());
                        Logger.Info(message);
                        // A failed insert returns before the increment, so no slot is taken.
                        response = new ConversionResponse(ConversionState.AddTaskStoreFailed, FXPDFError.ERROR_UnParsered);
                        return false;
                    }
                    // Add new task to database successfully.
                    Logger.Info("Add new task to database successfully(" + request.GetQueryString() + "), queue length:" + (_currentQueueItemCount + 1).ToString() + ".");
                }
                
                // The slot counted here is given back by RemoveTask, or by UpdateTask when the
                // task reaches Failed or ReadyToSyncToDataBase.
                _currentQueueItemCount++;
            }
           
            // BeginConversion waits for the conversion, so this returns true only when the
            // finished response reports Success.
            BeginConversion(request, newTask, out response);
            return response.State == ConversionState.Success;
        }

        /// <summary>
        /// Remove task.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="state"></param>
        public void RemoveTask(BaseTask task, ConversionState state)
        {
            // Both branches give back one queue slot; a null task only lowers the count, while a
            // real task is also stamped with the final state and close time and then removed from
            // the store.
            if (task != null)
            { 
                lock (_queueSync)
                {
                    _currentQueueItemCount--;
                    Logger.Info("Conversion task(" + task.TaskDescription + ") has been removed,queue length:" + _currentQueueItemCount.ToString() + ".");
                }
                task.TaskState = (int)state;
                task.ClosedDate = DateTime.UtcNow;
                _taskStore.RemoveTask(task);
            }
            else
            {
                lock (_queueSync)
                {
                    _currentQueueItemCount--;
                    Logger.Info("Conversion task has been removed, queue length:" + _currentQueueItemCount.ToString());
                }
            }
        }

        /// <summary>
        /// Update task into task store
        /// </summary>
        /// <param name="task"></param>
        public bool UpdateTask(BaseTask task)
        {
            if (task != null)
            {
                // Failed and ReadyToSyncToDataBase are the terminal states that free a queue slot; other
                // states leave the count unchanged.
                if (task.TaskState == (int)ConversionState.Failed)
                {
                    Logger.Warn("Conversion task failed:" + task.TaskDescription + ",queue length:" + _currentQueueItemCount.ToString());
                    lock (_queueSync)
                    {
                        _currentQueueItemCount--;
                    }
                }
                else if (task.TaskState == (int)ConversionState.ReadyToSyncToDataBase)
                {
                    lock (_queueSync)
                    {
                        _currentQueueItemCount--;
                        Logger.Info("Conversion task has been removed, state:" + task.TaskState.ToString() + ",queue length:" + _currentQueueItemCount.ToString());
                    }
                }
                
                // The count is lowered before the store update, whether or not the store accepts
                // it; the store's answer is returned, and a null task returns false without
                // touching the count.
                return _taskStore.UpdateTask(task);
            }
            return false;
        }

        /// <summary>
        /// Builds a new lock object on each read; the constructor reads it once into _queueSync,
        /// which is the instance all lock blocks use.
        /// </summary>
        protected object QueueSync
        {
            get
            {
                object queueSync = null;
                if (queueSync == null)
                {
                    object newValue = new object();
                    Interlocked.CompareExchange<object>(ref queueSync, newValue, null);
                }
                return queueSync;
            }
        }
    }
}
