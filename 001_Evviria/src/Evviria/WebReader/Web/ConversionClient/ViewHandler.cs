/*
 * Retrieves converted document data for a request from one of three sources: a local cache, the
 * server that processed an earlier conversion task, or a new request sent to the conversion
 * service. BeginGetData chooses the path from the two cache flags and the manifest age. It does
 * all work on the calling thread, so the AsyncResult is normally already completed when it
 * returns, and EndGetData only waits on it. TryGetCacheFormServer falls back to
 * DispatchConversionRequest when the item is not generated yet and dispatching was requested, or
 * when the server answers 503. DispatchConversionRequest retries itself on communication errors.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO;

using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Conversion.Framework.Remoting;
using Evviria.WebReader.Conversion.Storage;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Sharepoint.Layouts.Evviria.WebReader.Sharepoint.ConversionClient;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Net;


namespace Evviria.WebReader.Web.ConversionClient
{
	public sealed class ViewHandler : IDisposable
	{
		/// <summary>
		/// With isAlwaysReadCache false, the request goes straight to the conversion service and
		/// the cache is never read. With it true and isReadCacheOnly false, the local cache is
		/// read, and a miss either reports ServiceBusy (the cache exists but could not be read) or
		/// dispatches. With both flags true, a miss looks up the conversion task for the document's
		/// manifest and fetches from that task's server instead. manifestCreatedTime is in ticks,
		/// and 0 disables the age check.
		/// </summary>
		public IAsyncResult BeginGetData(BaseDocument currentDoc, AbstractConversionRequest conversionRequest,
            bool isAlwaysReadCache,bool isReadCacheOnly, long manifestCreatedTime,
			AsyncCallback callback, object state)
		{
			if (currentDoc == null)
			{
				throw new ArgumentNullException();
			}

			AsyncResult<DataRetrievalResult> result = new AsyncResult<DataRetrievalResult>(callback, state);
            // Filled by GetDataStream on the cache paths and disposed in the finally block, after
            // its bytes have been copied out.
            Stream stream = null;
            // Number of dispatch attempts; the default of 3 allows three tries before
            // ServiceConnectFailed.
            int defaultMaxTryTimes = Evviria.WebReader.Common.Config.GetValue<int>("Evviria_ConversionServiceConnectRetrycount", 3);
			
			try
			{
				// stream is still null when passed here; the cached data comes back through
				// GetDataStream's out parameter.
				UnifiedCacheReader cacheObj = new UnifiedCacheReader(currentDoc, conversionRequest.GetQueryString(), ReaderApp.MemoryCache, stream, null, null);

                if (!isAlwaysReadCache)
                {
                    DispatchConversionRequest(conversionRequest, result, defaultMaxTryTimes);
                }
                else
                {
                    if (isReadCacheOnly)
                    {
                        bool isSucceeded = false;
                        bool isCacheExist = false;
                        DateTime cacheCreatedUtcTime = DateTime.UtcNow;
                        isSucceeded = cacheObj.GetDataStream(out stream, ref isCacheExist, ref cacheCreatedUtcTime);

                        if (!isSucceeded)
                        {
                            // The manifest request's query string is the key for both the
                            // document-state cache and the task store's description lookup.
                            DocMainfestRequest mainfestRequest = 
                                new DocMainfestRequest(conversionRequest.BaseDoc, string.Empty, true, true);
                            DocumentStateCacheStore cacheStore = Evviria.WebReader.Web.Common.ReaderAppWebContext.GetDocumentCacheStateCacheStore();
                            // The state cache is consulted first. The task store is queried only
                            // on a miss, and a task found there is written back with
                            // RefreshDocumentState.
                            DocumentStateCacheItem cacheItem = cacheStore.GetDocumentStateCacheItem(mainfestRequest.GetQueryString());
                            BaseTask convertionTask = null;
                            if (cacheItem != null)
                            {
                                convertionTask = cacheItem.ConversionTask;
                            }
                            else
                            {
                                BaseTask[] tasks = null;
                                bool bRet = ReaderAppContext.ConversionTaskStore.GetTaskByDescription(mainfestRequest.GetQueryString(), ref tasks);
                                // A lookup that returns zero tasks, or more than one, is treated
                                // as finding no task.
                                if (bRet && tasks.Length == 1 && tasks[0] != null)
                                {
                                    convertionTask = tasks[0];
                                    cacheStore.RefreshDocumentState(convertionTask);
                                }
                            }

                            bool bForceToDispatch = false;
                            if (manifestCreatedTime != 0)
                            {
                                // Age of the manifest in ticks, and Math.Abs makes a future
                                // timestamp count too. A manifest created two hours ago gives
                                // 7,200 s, over the 3,600 s limit, so bForceToDispatch is set; one
                                // 30 minutes old gives 1,800 s and is not forced.
                                long ticksDelta = DateTime.UtcNow.Ticks - manifestCreatedTime;
                                if (Math.Abs(TimeSpan.FromTicks(ticksDelta).TotalSeconds) > 3600)
                                {
                                    bForceToDispatch = true;
                                }
                            }
                            // Gives up with UnknownError when there is no task and the manifest is
                            // recent, or when the task exists but is no longer in process. That
                            // leaves two cases. A running task is fetched from its server,
                            // dispatching anew if the item is missing and the manifest is stale.
                            // With no task and a stale manifest, the request is dispatched anew.
                            if ((convertionTask == null && !bForceToDispatch) || 
                                (convertionTask != null && !DocumentStateCacheStore.IsTaskInProcess(convertionTask)))
                            {
                                DataRetrievalResult helperResult = new DataRetrievalResult();
                                helperResult.Status = DataRetrievalStatus.UnknownError;
                                helperResult.SourceDoc = currentDoc;
                                helperResult.ConversionResponse = new ConversionResponse(ConversionState.UnknownError, FXPDFError.ERROR_SUCCESS);
                                helperResult.DataFromCache = null;

                                result.SetCompleted(helperResult);
                                return result;
                            }

                            if (convertionTask != null)
                            {
                                TryGetCacheFormServer(convertionTask.ProcessServerUrl, 
                                    convertionTask.LocalCachePath, conversionRequest, result,bForceToDispatch);
                            }
                            else if(bForceToDispatch)
                            {
                                int maxRetryTime = Evviria.WebReader.Common.Config.GetValue<int>("Evviria_ConversionServiceConnectRetrycount", 3);
                                DispatchConversionRequest(conversionRequest, result, maxRetryTime);

                                return result;
                            }
                        }
                        else
                        {
                            // Cache hit: the stream is copied to a byte array here because the
                            // finally block disposes it before the caller sees the result.
                            DataRetrievalResult rettrievalResult = new DataRetrievalResult();
                            rettrievalResult.Status = DataRetrievalStatus.Success;
                            rettrievalResult.SourceDoc = currentDoc;
                            rettrievalResult.ConversionResponse = null;
                            rettrievalResult.DataFromCache = Evviria.WebReader.Common.Utils.StreamUtils.StreamToBytes(stream); 
                            result.SetCompleted(rettrievalResult);

                            return result; 
                        }
                    }
                    else
                    {
                        bool isSucceeded = false;
                        bool isCacheExist = false;
                        DateTime cacheCreatedUtcTime = DateTime.UtcNow;
                        isSucceeded = cacheObj.GetDataStream(out stream, ref isCacheExist, ref cacheCreatedUtcTime);
                        if (!isSucceeded)
                        {
                            // A cache that exists but could not be read is reported as ServiceBusy
                            // instead of starting a new conversion.
                            if (isCacheExist)
                            {
                                Logger.Warn("Cache is exists,but failed to get cache data,the server is busy.");
                                DataRetrievalResult helperResult = new DataRetrievalResult();
                                helperResult.Status = DataRetrievalStatus.ServiceBusy;
                                helperResult.SourceDoc = currentDoc;
                                helperResult.ConversionResponse = new ConversionResponse(ConversionState.ServiceBusy,FXPDFError.ERROR_SUCCESS);
                                helperResult.DataFromCache = null;
                                result.SetCompleted(helperResult);
                                return result;
                            }

                            DispatchConversionRequest(conversionRequest, result, defaultMaxTryTimes);                             
                        }
                        else
                        {
                            DataRetrievalResult rettrievalResult = new DataRetrievalResult();
                            rettrievalResult.Status = DataRetrievalStatus.Success;
                            rettrievalResult.SourceDoc = currentDoc;
                            rettrievalResult.ConversionResponse = null;
                            rettrievalResult.DataFromCache = Evviria.WebReader.Common.Utils.StreamUtils.StreamToBytes(stream);
                            // Only this path records when the cached data was created.
                            rettrievalResult.CacheCreatedUtcTime = cacheCreatedUtcTime;
                            result.SetCompleted(rettrievalResult); 
                        }
                    }                   
                }
			}
			catch (Exception e)
			{
				// Any exception from the paths above is logged and turned into UnknownError. The
				// IsCompleted check stops a result that a helper already completed from being set
				// a second time.
				string log = string.Format("Unexpected exception while calling method 'ViewHandler::BeginGetData'," +
                    "docId:{0},query string:{1}.", currentDoc.DocumentID, conversionRequest.GetQueryString());
                Logger.Error(log, e);

                DataRetrievalResult helperResult = new DataRetrievalResult();
                helperResult.Status = DataRetrievalStatus.UnknownError;
                helperResult.SourceDoc = currentDoc;
                helperResult.ConversionResponse = null;
                if (!result.IsCompleted)
                {
                    result.SetCompleted(helperResult);
                }
			}
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }

            return result;
		}

		/// <summary>
		/// Blocks until the result is completed and returns it. An IAsyncResult not created by
		/// BeginGetData throws InvalidOperationException.
		/// </summary>
		public DataRetrievalResult EndGetData(IAsyncResult ar)
		{
			AsyncResult<DataRetrievalResult> result = ar as AsyncResult<DataRetrievalResult>;

			if (result == null)
			{
				throw new InvalidOperationException();
			}

			return result.WaitForCompletion();
		}

		/// <summary>
		/// Adds a forward slash unless the root already ends in a slash or backslash, then appends
		/// the request's local file name. For example, root "cache" with file "a.bin" gives
		/// "cache/a.bin", while root "cache\" gives "cache\a.bin".
		/// </summary>
		private string GetLocalCachePath(string localRootCachePath, AbstractConversionRequest conversionRequest)
		{
			if (!localRootCachePath.EndsWith("/") && !localRootCachePath.EndsWith("\\"))
			{
				localRootCachePath += "/";				
			}

            StringBuilder sbLocalFilePath = new StringBuilder();
            sbLocalFilePath.Append(localRootCachePath);
            sbLocalFilePath.Append(conversionRequest.GetLocalFileName());

			return sbLocalFilePath.ToString();
		}

		/// <summary>
		/// Asks the server at processServerUrl for the item stored at the task's cache path. On
		/// success the data travels in ConversionResponse, not DataFromCache. An ItemNotGenerated
		/// error becomes InProgress, or a fresh dispatch when bDispatchWhileGetFailed is set; any
		/// other error state becomes ConversionError.
		/// </summary>
		private void TryGetCacheFormServer(string processServerUrl, string localCachePath,
            AbstractConversionRequest conversionRequest, AsyncResult<DataRetrievalResult> result,bool bDispatchWhileGetFailed)
		{
			DataRetrievalResult helperResult = new DataRetrievalResult();
			IConversionService service  = null;
            System.ServiceModel.Channels.IChannel channel = null;
            ConversionServiceApplicationProxy proxy=null;
			try
			{
                localCachePath = GetLocalCachePath(localCachePath, conversionRequest);				
                
				// The proxy comes from the current SharePoint service context, so this needs
				// SPServiceContext.Current to be available.
				proxy = (ConversionServiceApplicationProxy)SPServiceContext.Current.GetDefaultProxy(typeof(ConversionServiceApplicationProxy));
                channel = (System.ServiceModel.Channels.IChannel)proxy.GetChannel(new Uri(processServerUrl));                
                service = (IConversionService)channel;

				if (service != null)
				{
					helperResult.ConversionResponse = service.GetCacheItem(localCachePath);
                    // Closed right after the call, so the finally block sees it closed and does
                    // not abort it.
                    channel.Close();

					if (helperResult.ConversionResponse.IsErrorResponse)
					{						
						ConversionState state = helperResult.ConversionResponse.State;

						switch (state)
						{
							case ConversionState.ItemNotGenerated:
								{
                                    helperResult.Status = DataRetrievalStatus.InProgress;

                                    if (bDispatchWhileGetFailed)
                                    {
                                        int maxRetryTimes = Evviria.WebReader.Common.Config.GetValue<int>("Evviria_ConversionServiceConnectRetrycount", 3);
                                        // The dispatch completes result itself, so nothing more
                                        // is set here.
                                        DispatchConversionRequest(conversionRequest, result, maxRetryTimes);
                                        return;
                                    }
									
								}
								break;
							default:
                                {
                                    helperResult.Status = DataRetrievalStatus.ConversionError;
                                }					
								break;
						}

						helperResult.SourceDoc = conversionRequest.BaseDoc;
						result.SetCompleted(helperResult);
					}
					else
					{
						helperResult.Status = DataRetrievalStatus.Success;
						helperResult.SourceDoc = conversionRequest.BaseDoc;
						result.SetCompleted(helperResult);
					}
				}
				else
				{
					helperResult.Status = DataRetrievalStatus.ServiceConnectFailed;
					helperResult.SourceDoc = conversionRequest.BaseDoc;
					result.SetCompleted(helperResult);
				}
			}
			catch (Exception e)
			{
                // A 503 from the server, arriving as an inner WebException, is handled by
                // dispatching the request to the conversion service instead.
                if (e.InnerException != null && e.InnerException is WebException)
                {
                    WebException wbEx = e.InnerException as WebException;
                    HttpWebResponse httpResponse = wbEx.Response as HttpWebResponse;
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                    {
                        int maxRetryTimes = Evviria.WebReader.Common.Config.GetValue<int>("Evviria_ConversionServiceConnectRetrycount", 3);
                        DispatchConversionRequest(conversionRequest, result, maxRetryTimes); 

                        return;
                    }                    
                }

                Logger.Error("Unexpected exception while getting cache from server.", e);				
				helperResult.Status = DataRetrievalStatus.UnknownError;
				helperResult.SourceDoc = conversionRequest.BaseDoc;
                // Keeps an already completed result, such as one set before a later step threw,
                // from being completed again.
                if (!result.IsCompleted)
                {
                    result.SetCompleted(helperResult);
                }
                
                return;
			}
            finally
            {
                // Aborts a channel left open by an exception thrown before Close, or by a Close
                // that failed.
                if (channel != null && channel.State != System.ServiceModel.CommunicationState.Closed)
                {
                    channel.Abort();
                }
            }
		}
	
		/// <summary>
		/// Retries by recursion: a communication exception calls this again with retryCount - 1,
		/// and reaching 0 completes with ServiceConnectFailed. With 3 and three failed calls, the
		/// count goes 3, 2, 1, 0, so the request is sent three times. Other exceptions are rethrown
		/// to the outer catch, which reports UnknownError unless ExceptionUtils marks them fatal.
		/// </summary>
		private void DispatchConversionRequest(AbstractConversionRequest conversionRequest, 
            AsyncResult<DataRetrievalResult> result, int retryCount)
		{
			DataRetrievalResult helperResult = new DataRetrievalResult();

		    if (retryCount <= 0)
			{
				helperResult.Status = DataRetrievalStatus.ServiceConnectFailed;
				helperResult.SourceDoc = conversionRequest.BaseDoc;
				result.SetCompleted(helperResult);
				return;
			}

			try
			{
			    try
			    {
                    // A new client is built on each attempt from the current SharePoint service
                    // context.
                    ConversionServiceClient serviceClient = new ConversionServiceClient(SPServiceContext.Current);
                    helperResult.ConversionResponse = serviceClient.ProcessRequest(conversionRequest);
			    }
                catch (Exception e)
                {
                    Logger.Error("Unexpected exception while calling method 'ConversionServiceClient::ProcessRequest'.", e);
                    if (!ExceptionUtils.IsCommunicationException(e))
                    {
                        throw e;
                    }
                    
                    DispatchConversionRequest(conversionRequest, result, retryCount - 1);
                    return;
                }

                if (helperResult.ConversionResponse.IsErrorResponse)
				{
                    DataRetrievalStatus status;
                    ConversionState state = helperResult.ConversionResponse.State;

                    // Starting and InProgress both map to InProgress, ServiceBusy passes through,
                    // and any other error state becomes ConversionError.
                    switch (state)
                    {
                        case ConversionState.Starting:
                        case ConversionState.InProgress:
                            {
                                status = DataRetrievalStatus.InProgress;
                            }
                            break;
                        case ConversionState.ServiceBusy:
                            {
                                status = DataRetrievalStatus.ServiceBusy;
                            }
                            break;
                        default:
                            {
                                status = DataRetrievalStatus.ConversionError;
                            }
                            break;
                    }

					helperResult.Status = status;
					helperResult.SourceDoc = conversionRequest.BaseDoc;
					result.SetCompleted(helperResult);
				}
				else
				{
					helperResult.Status = DataRetrievalStatus.Success;
					helperResult.SourceDoc = conversionRequest.BaseDoc;
					result.SetCompleted(helperResult);
				}
			}
			catch (Exception e)
			{
                // Fatal exceptions are rethrown here instead of being folded into the result.
                if (ExceptionUtils.IsFatalException(e))
                {
                    throw;
                }
                
                helperResult.Status = DataRetrievalStatus.UnknownError;
				helperResult.SourceDoc = conversionRequest.BaseDoc;
                if (!result.IsCompleted)
                {
                    result.SetCompleted(helperResult);
                }
			}
		}

        /// <summary>
        /// Holds nothing to release; channels are closed or aborted within each call.
        /// </summary>
        public void Dispose()
        {
            
        }
        private static IConversionService _service;
    }
}
