/*
 * Serves PDF conversion requests from a task queue. DoConversion reads the TaskContext, switches
 * on the request type and calls one handler, which returns its result through an out
 * ConversionResponse. Most handlers load the document bytes from ReaderAppContext.DocStore and
 * parse them with a fresh FXPDF2ImgWrapper or FormWidgetParse through the parse helpers, which
 * report back through a ref error code. The handler then pulls out the manifest, page image, text,
 * annotations, bookmarks or form data, and may queue that output into the cache provider. Engine
 * errors come back as the FXPDFError code with state Success, while caught exceptions become
 * ComException. Each handler removes its task from the manager when done, except when the manifest
 * handler hands the parsed document to BatchCreateImgsAndTexts, which then updates the task state
 * itself.
 */
using Evviria.HtmlReader.BLL.CallDll;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Evviria.WebReader.Conversion.Framework
{
    /*
     *  The handler to deal with conversion request
     */
    public class PDFConversionHandler
    {
        private readonly BatchCreateImgsAndTextsDelegate _batchCreateImgsAndTextsDelegate;

        #region Construction
        public PDFConversionHandler()
        {

        }

        #endregion 
        /*****************************Common methods**********************************************************/
        private void SetDocCannotFindResult(out ConversionResponse outResponse)
        {
            // The state is Success even though the document was not found. Callers and clients
            // tell the cases apart by the ERROR_PDFPARSE_FILE code, the same value the parse
            // helpers set when the store returns no bytes.
            outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_PDFPARSE_FILE);
        }
        /*
         * parse pdf document
         */
        private Stream ParseDocument(BaseDocument doc, string pdfPassword, FXPDF2ImgWrapper pdf2img, ref int error)
        {
            // Reads the whole document into memory. A null from the store is the only path that
            // sets ERROR_PDFPARSE_FILE, and every handler maps that code to the not-found
            // response.
            byte[] pdfbuffer = ReaderAppContext.DocStore.ReadAllBytes(doc);
            if (pdfbuffer == null)
            {
                Logger.Warn("Read bytes from document failed:" + doc.FileName);
                error = (int)FXPDFError.ERROR_PDFPARSE_FILE;  /* file not found */
                return null;
            }

            // Parses into the wrapper passed in, so the caller's pdf2img holds the open document
            // afterwards and can be queried for pages, text or images. The return code overwrites
            // whatever error held before.
            error = pdf2img.ParsePDFDocument(pdfbuffer, pdfbuffer.LongLength, pdfPassword);
            // Code 23 is only logged here. The value still flows back to the caller unchanged and
            // ends up in the response as an FXPDFError.
            if (error == 23)
            {
                Logger.Warn("Evviria PDF Web Reader is not activated, please use activation program to active it.");
            }
            // The page limit is checked only after a successful parse. With the configured default
            // of 1000, a 1001-page document turns error into ERROR_PAGE_COUNT_EXCEED while pdf2img
            // stays parsed. A 1000-page document passes, because the test is strictly greater
            // than.
            if(error == 0)
            {
                /* check page count is larger than maximum available count */
                int maxPageCount = Config.GetValue<int>("Evviria_MaxAvaliablePageCount", 1000);
                int pageCount = 0;
                pdf2img.getPageCount(ref pageCount);
                if(pageCount > maxPageCount)
                {
                    error = (int)FXPDFError.ERROR_PAGE_COUNT_EXCEED;
                }
            }
            // Every path returns null. Results reach the caller only through error and the state
            // of pdf2img, so the callers' finally blocks find a null Stream and dispose nothing.
            return null;
        }

        /// <summary>
        /// Same steps as ParseDocument, but it hands back the raw bytes. This lets GetDocMainfest
        /// reparse them with FormWidgetParse for form documents without a second store read.
        /// </summary>
        private byte[] ParseDocumentEx(BaseDocument doc, string pdfPassword, FXPDF2ImgWrapper pdf2img, ref int error)
        {
            byte[] pdfbuffer = ReaderAppContext.DocStore.ReadAllBytes(doc);
            if (pdfbuffer == null)
            {
                Logger.Warn("Read bytes from document failed:" + doc.FileName);
                error = (int)FXPDFError.ERROR_PDFPARSE_FILE;  /* file not found */
                return null;
            }

            error = pdf2img.ParsePDFDocument(pdfbuffer, pdfbuffer.LongLength, pdfPassword);
            if (error == 23)
            {
                Logger.Warn("Evviria PDF Web Reader is not activated, please use activation program to active it.");
            }
            if (error == 0)
            {
                /* check page count is larger than maximum available count */
                int maxPageCount = Config.GetValue<int>("Evviria_MaxAvaliablePageCount", 1000);
                int pageCount = 0;
                pdf2img.getPageCount(ref pageCount);
                if (pageCount > maxPageCount)
                {
                    error = (int)FXPDFError.ERROR_PAGE_COUNT_EXCEED;
                }
            }
            // Returns the bytes even when parsing fails or the page limit is exceeded. The only
            // null return is when the store has no bytes (ERROR_PDFPARSE_FILE).
            return pdfbuffer;
        }

        /// <summary>
        /// Form variant of the parse step: it fills the given FormWidgetParse instead of an
        /// FXPDF2ImgWrapper. Unlike the other two helpers it applies no page-count limit. It also
        /// returns null on every path, with the outcome held only in error.
        /// </summary>
        private Stream ParseFormDocument(BaseDocument doc, string pdfPassword, FormWidgetParse formParse, ref int error)
        {
            byte[] pdfbuffer = ReaderAppContext.DocStore.ReadAllBytes(doc);
            if (pdfbuffer == null)
            {
                Logger.Warn("Read bytes from document failed:" + doc.FileName);
                error = (int)FXPDFError.ERROR_PDFPARSE_FILE;  /* file not found */
                return null;
            }

            error = formParse.ParseFormDocument(pdfbuffer, pdfbuffer.LongLength, pdfPassword);
            if (error == 23)
            {
                Logger.Warn("Evviria PDF Web Reader is not activated, please use activation program to active it.");
            }
            return null;
        }

        /// <summary>
        /// Entry point run for a queued task. The context must be a TaskContext with Request and
        /// Manager set; otherwise null is returned, no handler runs and no task is removed.
        /// </summary>
        public object DoConversion(object context)
        {
            // The "as" cast returns null for any other object type, and the next check treats that
            // like a missing request.
            TaskContext taskContext = context as TaskContext;
            if(taskContext == null || taskContext.Request == null || taskContext.Manager == null)
            {
                return null;
            }
            AbstractConversionRequest request = taskContext.Request;
            ConversionResponse outResponse = null;
            // Each case casts with "as", so a request whose Type does not match its class arrives
            // as null. Every handler except GetSourcePDF turns that into a logged
            // ArgumentNullException and an ERROR_Exception response.
            switch(request.Type)
            {
                case ConversionType.GetDocMainfest:
                    GetDocMainfest(taskContext, request as DocMainfestRequest, out outResponse);
                    break;
                case ConversionType.GetBackgroundImg:
                    GetPageBGImg(taskContext, request as CreateBGImgRequest, out outResponse);
                    break;
                case ConversionType.GetAnnots:
                    GetDocAnnots(taskContext, request as DocAnnotsRequest, out outResponse);
                    break;
               
                case ConversionType.GetPageText:
                    GetPageText(taskContext, request as PageTextRequest, out outResponse);
                    break;
                case ConversionType.GetBookmarks:
                    GetBookmarks(taskContext, request as DocBookmarksRequest, out outResponse);
                    break;
                case ConversionType.GetSourcePDF:
                    GetSourcePDF(taskContext, request as SourcePDFRequest, out outResponse);
                    break;
                case ConversionType.PDFPasswordVeriry:
                    PDFPasswordVerify(taskContext, request as PDFPasswordVerifyRequest, out outResponse);
                    break;
                case ConversionType.FormParse:
                    GetFormXmlOrImage(taskContext, request as FormParseRequest, out outResponse);
                    break;
                case ConversionType.FormDataExport:
                    ExportFormData(taskContext, request as FormDataExportRequest, out outResponse);
                    break;
                // An unknown type is reported as Success with ERROR_SUCCESS and a UTF-8 message as
                // Data. No handler runs in this branch, so the task is not removed from the
                // manager here.
                default:
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    outResponse.Data = System.Text.Encoding.GetEncoding("utf-8").GetBytes("Error Converting Request Type!");
                    break;
            }

            return outResponse;
        }

        /// <summary>
        /// Builds a fresh descriptor holding one allow rule that gives the account named by sid
        /// full control, inherited by subfolders and files, and applies it to dirName. The sid
        /// string must be in SID form or the SecurityIdentifier constructor throws, and the
        /// directory must exist.
        /// </summary>
        public static void GiveFullPermissions(string dirName, string sid)
        {
            DirectorySecurity securityDescriptor = new DirectorySecurity();
            SecurityIdentifier identity =
                new SecurityIdentifier(sid);
            
            // Add the FileSystemAccessRule to the security descriptor.
            FileSystemAccessRule fileSystemAccessRule =
                new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow);

            securityDescriptor.AddAccessRule(fileSystemAccessRule);
            // Turning protection off keeps the directory inheriting rules from its parent. The
            // second argument only matters when protection is turned on.
            securityDescriptor.SetAccessRuleProtection(false, true);
            // Set the new security descriptor to the directory.
            DirectoryInfo dInfo = new DirectoryInfo(dirName);
            dInfo.SetAccessControl(securityDescriptor);

        }

        /// <summary>
        /// Background job queued by GetDocMainfest. It renders every page of the already parsed
        /// document to files under the task's local cache path, then renders the form output if a
        /// form parser was passed. It records the outcome in the task state through the manager,
        /// and it owns and disposes both wrappers.
        /// </summary>
        private object BatchCreateImgsAndTexts(object context)
        {
            BatchConvertContext convertContext = null;
            try
            {
                convertContext = context as BatchConvertContext;
                if (convertContext == null)
                {
                    Logger.Warn("Batch convert context is null in method 'BatchCreateImgsAndTexts'.");
                    return null;
                }
                // Starts from the ImageDPI defaults and lets configuration override each of the
                // four values, the same way GetPageBGImg sizes its single-page image.
                int vertDPI = (int)ImageDPI.DEFAULT_VERTICAL_DPI;
                int horzDPI = (int)ImageDPI.DEFAULT_HORIZONTAL_DPI;
                int maxWidth = (int)ImageDPI.DEFAULT_MAX_IMAGE_WIDTH;
                int maxHeight = (int)ImageDPI.DEFAULT_MAX_IMAGE_HEIGHT;

                vertDPI = Config.GetValue<int>(ConfigEntry.DEFAULT_IMAGE_VERTICAL_DPI, vertDPI);
                horzDPI = Config.GetValue<int>(ConfigEntry.DEFAULT_IMAGE_HONRIZONTAL_DPI, horzDPI);
                maxWidth = Config.GetValue<int>(ConfigEntry.MAX_IMAGE_WIDTH, maxWidth);
                maxHeight = Config.GetValue<int>(ConfigEntry.MAX_IMAGE_HEIGHT, maxHeight);
                // The save path, DPI and size limit are set before ConvertAllPage, because the
                // wrapper uses them while writing the page images.
                convertContext.Pdf2imgCom.SetRootSavePath(convertContext.CurrentTaskContext.Task.LocalCachePath);
                convertContext.Pdf2imgCom.SetImageDPI(horzDPI, vertDPI);
                convertContext.Pdf2imgCom.SetMaxImageSize(maxWidth, maxHeight);

                // A failed page conversion marks the task Failed and stops before the form pass
                // runs.
                int status = convertContext.Pdf2imgCom.ConvertAllPage(1);
                if (status != (int)FXPDFError.ERROR_SUCCESS)
                {
                    Logger.Warn("Batch convert PDF page to image failed, error code:" + status.ToString());
                    convertContext.CurrentTaskContext.Task.TaskState = (int)ConversionState.Failed; 
                    convertContext.CurrentTaskContext.Manager.UpdateTask(convertContext.CurrentTaskContext.Task);
                    return null;
                }
                // FormParserCom is set only when GetDocMainfest saw a form document, so plain
                // documents skip this pass.
                bool isConvertAcroForm = (convertContext.FormParserCom != null);
                if (isConvertAcroForm == true)
                {
                    status = convertContext.FormParserCom.ConvertAllPage(convertContext.CurrentTaskContext.Task.LocalCachePath, false);
                    if (status != (int)FXPDFError.ERROR_SUCCESS)
                    {
                        Logger.Warn("Batch convert Acroform failed, error code:" + status.ToString());
                        convertContext.CurrentTaskContext.Task.TaskState = (int)ConversionState.Failed;
                        convertContext.CurrentTaskContext.Manager.UpdateTask(convertContext.CurrentTaskContext.Task);
                        return null;
                    }
                }
                // The task is ready to sync only after the page images and, for forms, the form
                // output have both been converted; the sync job then uploads them.
                convertContext.CurrentTaskContext.Task.TaskState = (int)ConversionState.ReadyToSyncToDataBase;
                // Every outcome follows the same pattern: set TaskState, then call UpdateTask so
                // the manager records the change.
                convertContext.CurrentTaskContext.Manager.UpdateTask(convertContext.CurrentTaskContext.Task);
                return null;
            }
            catch (Exception ex)
            {
                // An exception ends the task as Failed in the same way a non-success error code
                // does.
                Logger.Error("Unexpected exception while batch convert PDF.", ex);
                convertContext.CurrentTaskContext.Task.TaskState = (int)ConversionState.Failed;
                convertContext.CurrentTaskContext.Manager.UpdateTask(convertContext.CurrentTaskContext.Task);
                return null;
            }
            finally
            {
                // Disposal happens here on every exit, because GetDocMainfest left these wrappers
                // undisposed once it queued this job.
                if (convertContext.Pdf2imgCom != null)
                {
                    convertContext.Pdf2imgCom.Dispose();
                }
                if (convertContext.FormParserCom != null)
                {
                    convertContext.FormParserCom.Dispose();
                }
            }
        }

        /*
         * Convert PDF to image and text 
         */
        private void GetDocMainfest(TaskContext taskContext, DocMainfestRequest request, out ConversionResponse outResponse)
        {
            // Answers a manifest request with page and document-property JSON, and may cache it.
            // For cached requests with batch creation enabled, it passes the parsed wrappers to
            // BatchCreateImgsAndTexts. Ownership of pdf2img and formParse moves with the queued
            // job, which is why isAddToBackgroudWork gates their disposal and the task removal in
            // the finally block.
            outResponse = null;
            Stream pdfStream = null;
            FXPDF2ImgWrapper pdf2img = null;
            FormWidgetParse formParse = null;
            bool isAddToBackgroudWork = false;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                // Created outside a using block because it may outlive this call when it is handed
                // to the background job.
                pdf2img = new FXPDF2ImgWrapper();
                int error = (int)FXPDFError.ERROR_UnKnown;
                // Keeps the bytes so a form document can be parsed a second time by
                // FormWidgetParse below.
                byte[] pdfbuffer = ParseDocumentEx(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                // ERROR_PDFPARSE_FILE is the value the parse helpers set when the store returns no
                // bytes. It gets the "cannot find" response.
                if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                {
                    SetDocCannotFindResult(out outResponse);
                    return;
                }
                if (error == (int)FXPDFError.ERROR_SUCCESS)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    //Get mainfest information 
                    bool isFormDocument = pdf2img.GetDocType() == PDFDocType.DocType_FORM;
                    string mainfestInfo = "";
                    pdf2img.GetPagesInfoList(ref mainfestInfo);

                    // docInfoJson starts with a comma so it can be spliced into the existing
                    // manifest object as one more member.
                    string docInfoJson = ",\"dppinfo\":" + pdf2img.GetDocProperty();
                    // Inserts the property JSON before the final two characters of the manifest;
                    // for a 40-character manifest the insert index is 38. A manifest of two
                    // characters or fewer is sent without the document properties.
                    if (mainfestInfo.Length > 2)
                    {
                        mainfestInfo = mainfestInfo.Insert(mainfestInfo.Length - 2, docInfoJson);
                    }

                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    outResponse.Data = System.Text.Encoding.GetEncoding("utf-8").GetBytes(mainfestInfo);
                    // Only cached requests go on to the form parse and the background batch job.
                    // Uncached requests stop after the manifest.
                    if (request.AddToCache == true)
                    {
                        // Cached under the request's query string, with no callback or state
                        // object passed to the cache write.
                        ReaderAppContext.CacheStoreProvider.BeginAddItemToCache
                           (request.BaseDoc,
                           request.GetQueryString(),
                           outResponse.Data,
                           null, null);
                        if (isFormDocument == true)
                        {
                            formParse = new FormWidgetParse();
                            // Parsed from the same bytes and password. A non-success code is
                            // thrown so that the catch reports ERROR_Exception and the finally
                            // disposes both wrappers, since no job has been queued yet.
                            int result = formParse.ParseFormDocument(pdfbuffer, pdfbuffer.LongLength, request.PDFPassword);
                            if (result != (int)FXPDFError.ERROR_SUCCESS)
                            {
                                throw new System.Runtime.InteropServices.InvalidComObjectException("Parse Form Document Exception");
                            }
                        }
                        // Drops the reference to the document bytes once the wrappers hold the
                        // parsed document.
                        pdfbuffer = null;

                        if (request.IsBatchCreateEnable == true)
                        {
                            // Set before queuing. From this point the finally block neither
                            // disposes the wrappers nor removes the task, leaving both to
                            // BatchCreateImgsAndTexts.
                            isAddToBackgroudWork = true;
                            BatchConvertContext convertContext = new BatchConvertContext(taskContext, request, pdf2img, formParse);
                            // BatchCreateImgsAndTexts receives convertContext, which carries the
                            // task context, the request and both wrappers.
                            taskContext.Manager.EqueueConvertTask(BatchCreateImgsAndTexts, convertContext);
                        }
                    }
                    else
                    {
                        pdfbuffer = null;
                    }
                }
                else
                {
                    // Parse errors, including ERROR_PAGE_COUNT_EXCEED, are reported with state
                    // Success and the engine code.
                    outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting manifest information of PDF document.", ex);
                // Exceptions, including the form parse failure thrown above, become ComException
                // with ERROR_Exception.
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                // When the job was queued, the task stays registered. BatchCreateImgsAndTexts
                // later moves it to ReadyToSyncToDataBase or Failed through UpdateTask.
                if (isAddToBackgroudWork == false)
                {
                    // outResponse is set here, because every path through the try either assigns
                    // it or throws into the catch, which assigns it.
                    taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
                    if (pdf2img != null)
                    {
                        pdf2img.Dispose();
                        pdf2img = null;
                    }
                    if (formParse != null)
                    {
                        formParse.Dispose();
                        formParse = null;
                    }
                }
                if (pdfStream != null)
                {
                    pdfStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Success means the password opened the document and its page count is within the
        /// configured limit. A correct password on an oversized document reports ERROR_PAGE_COUNT_EXCEED.
        /// </summary>
        private void PDFPasswordVerify(TaskContext taskContext, PDFPasswordVerifyRequest request, out ConversionResponse outResponse)
        {
            Stream pdfStream = null;
            outResponse = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                // A fresh wrapper is created for each request and disposed when the using block
                // ends, including on the early return.
                using (FXPDF2ImgWrapper pdf2img = new FXPDF2ImgWrapper())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    // Only the parse result matters here. No data is attached to the response,
                    // only the code.
                    pdfStream = ParseDocument(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while verifying PDF password.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if(pdfStream != null)
                {
                    pdfStream.Dispose();
                }
                // A null response is replaced with ERROR_UnKnown so that RemoveTask always has a
                // state to record.
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                // The task is removed on every exit, including the early return for a missing
                // document, because a return inside the try still runs the finally block.
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }

        /// <summary>
        /// Returns the stored document bytes as they are, without parsing or page-limit checks.
        /// Unlike the other handlers it has no try block: a null request removes the task with
        /// state Exception and then throws out of DoConversion to its caller.
        /// </summary>
        private void GetSourcePDF(TaskContext taskContext, SourcePDFRequest request, out ConversionResponse outResponse)
        {
            if (request == null)
            {
                // Removal comes before the throw because nothing after the throw runs, and the
                // exception is not caught in this method.
                taskContext.Manager.RemoveTask(taskContext.Task, ConversionState.Exception);
                throw new ArgumentNullException();
            }
            outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
            // The bytes get no null check here, so whatever ReadAllBytes returns becomes Data
            // under ERROR_SUCCESS.
            outResponse.Data = ReaderAppContext.DocStore.ReadAllBytes(request.BaseDoc);
            taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
        }

        /// <summary>
        /// Parses the document and returns the annotation info as UTF-8 bytes. When AddToCache is
        /// set, it also caches that info under the request's query string.
        /// </summary>
        private void GetDocAnnots(TaskContext taskContext, DocAnnotsRequest request, out ConversionResponse outResponse)
        {
            Stream pdfFs = null;
            outResponse = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                using (FXPDF2ImgWrapper pdf2img = new FXPDF2ImgWrapper())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfFs = ParseDocument(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        string annotInfo = "";
                        // The wrapper fills annotInfo by reference, and the value is sent as is,
                        // with no check on its length.
                        pdf2img.GetAnnotsInfo(ref annotInfo);
                        outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                        outResponse.Data = System.Text.Encoding.GetEncoding("utf-8").GetBytes(annotInfo);
                        // The cache write is started with no callback or state. The response is
                        // built already and does not depend on the write's outcome.
                        if (request.AddToCache == true)
                        {
                            ReaderAppContext.CacheStoreProvider.BeginAddItemToCache(request.BaseDoc,
                                request.GetQueryString(),
                                outResponse.Data, null, null);
                        }
                    }
                    else
                    {
                        // This branch includes ERROR_PAGE_COUNT_EXCEED from the parse helper, so
                        // oversized documents return no annotations.
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting annotations information from PDF document.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfFs != null)
                {
                    pdfFs.Dispose();
                }
                // Same fallback and removal as the other handlers: RemoveTask receives the final
                // state on every exit.
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }

        }

        /// <summary>
        /// Returns one page's text, filled by the wrapper for request.PageIndex. It makes two
        /// separate error checks, the parse code first and then the page-text code, and reports
        /// each with state Success.
        /// </summary>
        private void GetPageText(TaskContext taskContext, PageTextRequest request, out ConversionResponse outResponse)
        {
            Stream pdfFs = null;
            outResponse = null;
            try
            {

                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                using (FXPDF2ImgWrapper pdf2img = new FXPDF2ImgWrapper())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfFs = ParseDocument(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        string pageTextInfo = "";
                        // error is reused for the page call, so a failing page call reaches the
                        // client as that call's own code.
                        error = pdf2img.GetPageText(request.PageIndex, ref pageTextInfo);
                        if (error == (int)FXPDFError.ERROR_SUCCESS)
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                            outResponse.Data = System.Text.Encoding.GetEncoding("utf-8").GetBytes(pageTextInfo);
                            if (request.AddToCache == true)
                            {
                                ReaderAppContext.CacheStoreProvider.BeginAddItemToCache(request.BaseDoc,
                                    request.GetQueryString(),
                                    outResponse.Data, null, null);
                            }
                        }
                        else
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                        }
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting text information of PDF page.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfFs != null)
                {
                    pdfFs.Dispose();
                }
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }

        /// <summary>
        /// Returns the document's bookmark info from GetBookmarkInfo as UTF-8 bytes, caching it
        /// like the other read handlers.
        /// </summary>
        private void GetBookmarks(TaskContext taskContext, DocBookmarksRequest request, out ConversionResponse outResponse)
        {
            Stream pdfFs = null;
            outResponse = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                using (FXPDF2ImgWrapper pdf2img = new FXPDF2ImgWrapper())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfFs = ParseDocument(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        string bookmarkInfo = pdf2img.GetBookmarkInfo();
                        outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                        // If GetBookmarkInfo returned null, GetBytes would throw, and the catch
                        // would report ERROR_Exception.
                        outResponse.Data = System.Text.Encoding.GetEncoding("utf-8").GetBytes(bookmarkInfo);
                        if (request.AddToCache == true)
                        {
                            ReaderAppContext.CacheStoreProvider.BeginAddItemToCache(request.BaseDoc,
                                        request.GetQueryString(),
                                        outResponse.Data, null, null);
                        }
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting bookmarks information from PDF document.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfFs != null)
                {
                    pdfFs.Dispose();
                }
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }

        /// <summary>
        /// Renders one page to an image in memory and returns its bytes. The image is sized from
        /// the same configured DPI and maximum dimensions as the batch job.
        /// </summary>
        private void GetPageBGImg(TaskContext taskContext, CreateBGImgRequest request, out ConversionResponse outResponse)
        {
            outResponse = null;
            Stream pdfFs = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                using (FXPDF2ImgWrapper pdf2img = new FXPDF2ImgWrapper())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfFs = ParseDocument(request.BaseDoc, request.PDFPassword, pdf2img, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        int vertDPI = (int)ImageDPI.DEFAULT_VERTICAL_DPI;
                        int horzDPI = (int)ImageDPI.DEFAULT_HORIZONTAL_DPI;
                        int maxWidth = (int)ImageDPI.DEFAULT_MAX_IMAGE_WIDTH;
                        int maxHeight = (int)ImageDPI.DEFAULT_MAX_IMAGE_HEIGHT;

                        vertDPI = Config.GetValue<int>(ConfigEntry.DEFAULT_IMAGE_VERTICAL_DPI, vertDPI);
                        horzDPI = Config.GetValue<int>(ConfigEntry.DEFAULT_IMAGE_HONRIZONTAL_DPI, horzDPI);
                        maxWidth = Config.GetValue<int>(ConfigEntry.MAX_IMAGE_WIDTH, maxWidth);
                        maxHeight = Config.GetValue<int>(ConfigEntry.MAX_IMAGE_HEIGHT, maxHeight);
                        // DPI and size limits are set on the wrapper before PDFPage2Img, which
                        // reads them during rendering.
                        pdf2img.SetImageDPI(horzDPI, vertDPI);
                        pdf2img.SetMaxImageSize(maxWidth, maxHeight);

                        object imgData = null;
                        long imgLength = 0;

                        // Page index, zoom and the widget flag come from the request, and the flag
                        // is converted to an int for the wrapper call. imgData and imgLength are
                        // filled by reference.
                        error = pdf2img.PDFPage2Img(request.PageIndex, request.Zoom, DataTypeUtils.BoolToInt(request.IsDrawWidget), 1, ref imgData, ref imgLength);
                        if (error == (int)FXPDFError.ERROR_SUCCESS)
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                            // The "as" cast yields null Data if the wrapper returns anything other
                            // than a byte array, while the response still reports success.
                            outResponse.Data = imgData as byte[];
                            if (request.AddToCache == true)
                            {
                                ReaderAppContext.CacheStoreProvider.BeginAddItemToCache
                                    (request.BaseDoc,
                                    request.GetQueryString(),
                                    outResponse.Data, null, null);
                            }
                        }
                        else
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                        }
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while creating page background image.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfFs != null)
                {
                    pdfFs.Dispose();
                }
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }

        /// <summary>
        /// Parses a form document, renders the requested page's background image and reads the form
        /// XML. Both are cached under a shared key prefix, and the one named by request.DataName is
        /// returned.
        /// </summary>
        private void GetFormXmlOrImage(TaskContext taskContext, FormParseRequest request, out ConversionResponse outResponse)
        {
            Stream pdfStream = null;
            outResponse = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                // Uses FormWidgetParse rather than FXPDF2ImgWrapper, so no page-count limit
                // applies to form requests.
                using (FormWidgetParse formParse = new FormWidgetParse())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfStream = ParseFormDocument(request.BaseDoc, request.PDFPassword, formParse, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        /***********************combine source pdf file path and data file name******************************************/
                        string path = request.GetQueryString();
                        // Cuts the query string after its last underscore to build the cache key
                        // prefix: "doc_3_page.xml" becomes "doc_3_", and "page.png" or "page.xml"
                        // is then appended. With no underscore, the whole string is used as the
                        // prefix.
                        int index = path.LastIndexOf('_');
                        if (index >= 0)
                        {
                            path = path.Substring(0, index + 1);
                        }
                        /*******************************get remain form data****************************/
                        byte[] resultData = null;
                        object imageBuffer = null;
                        long size = 0;

                        // The background image comes first; a failure here returns its code and
                        // skips the XML.
                        error = formParse.OutPutBGImage2Buf(request.PageIndex, false, ref imageBuffer, ref size);
                        if (error == (int)FXPDFError.ERROR_SUCCESS)
                        {
                            // An empty or missing image is neither cached nor returned, but the
                            // XML step still runs.
                            if (imageBuffer != null && size > 0)
                            {
                                if (request.AddToCache == true)
                                {
                                    ReaderAppContext.CacheStoreProvider.BeginAddItemToCache
                                        (request.BaseDoc,
                                        path + "page.png",
                                        imageBuffer as byte[], null, null);
                                }
                                // DataName decides which product goes back: "page.png" selects the
                                // image and "page.xml" the XML. Any other name yields null Data
                                // with a success code, though both products may still be cached.
                                if (request.DataName.Equals("page.png") == true)
                                {
                                    resultData = imageBuffer as byte[];
                                }
                            }

                            string formXMLInfo = formParse.GetFormXML();
                            // Success requires non-empty XML. With empty XML the response is
                            // ERROR_FORMDATA_XMLINFO, even when the image was produced and cached.
                            if (formXMLInfo.Length > 0)
                            {
                                // The XML is encoded to UTF-8 once, and those bytes serve both the
                                // response and the cache.
                                byte[] outData = System.Text.Encoding.UTF8.GetBytes(formXMLInfo);
                                if (request.DataName.Equals("page.xml") == true)
                                {
                                    resultData = outData;
                                }
                                if (request.AddToCache == true)
                                {
                                    ReaderAppContext.CacheStoreProvider.BeginAddItemToCache
                                        (request.BaseDoc,
                                        path + "page.xml",
                                        outData, null, null);
                                }

                                // Built only after both products are handled, so Data holds
                                // whichever one DataName picked.
                                outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                                outResponse.Data = resultData;
                            }
                            else
                            {
                                outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_FORMDATA_XMLINFO);
                            }
                        }
                        else
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                        }
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while getting form information of the PDF document.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfStream != null)
                {
                    pdfStream.Dispose();
                }
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }

        /// <summary>
        /// Optionally fills a form document with XML data from the request, then exports it as XML,
        /// FDF or a saved PDF and returns the bytes.
        /// </summary>
        private void ExportFormData(TaskContext taskContext, FormDataExportRequest request, out ConversionResponse outResponse)
        {
            Stream pdfStream = null;
            outResponse = null;
            try
            {
                if (request == null)
                {
                    throw new ArgumentNullException();
                }
                using (FormWidgetParse formParse = new FormWidgetParse())
                {
                    int error = (int)FXPDFError.ERROR_UnKnown;
                    pdfStream = ParseFormDocument(request.BaseDoc, request.PDFPassword, formParse, ref error);
                    if (error == (int)FXPDFError.ERROR_PDFPARSE_FILE)
                    {
                        SetDocCannotFindResult(out outResponse);
                        return;
                    }
                    if (error == (int)FXPDFError.ERROR_SUCCESS)
                    {
                        // Fill data is imported before export, so the exported output reflects the
                        // submitted values; an empty string skips the import.
                        if (request.FillData.Length > 0)
                        {
                            byte[] inputData = System.Text.Encoding.UTF8.GetBytes(request.FillData);
                            // The length passed is the UTF-8 byte count, not the character count;
                            // the two differ for non-ASCII text.
                            error = formParse.ImportFromXMLFile(inputData, inputData.LongLength);
                            if (error != (int)FXPDFError.ERROR_SUCCESS)
                            {
                                // An import failure is reported as ERROR_UnKnown rather than as
                                // the import call's own code.
                                outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                                return;
                            }
                        }

                        object outData = null;
                        long size = 0;
                        // The type test is an ordinal, case-sensitive match. "xml" and "fdf" pick
                        // those exports, and any other value, such as "XML" or an empty string,
                        // saves the full PDF.
                        if (request.DataType.Equals("xml") == true)
                        {
                            error = formParse.ExportToXMLFile(false, ref outData, ref size);
                        }
                        else if (request.DataType.Equals("fdf") == true)
                        {
                            error = formParse.ExportToFDFFile("", ref outData, ref size);
                        }
                        else
                        {
                            error = formParse.SavePDFFileAs(ref outData, ref size);
                        }
                        if (error == (int)FXPDFError.ERROR_SUCCESS)
                        {
                            outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_SUCCESS);
                            // As with page images, a result that is not a byte array gives null
                            // Data under a success code.
                            outResponse.Data = outData as byte[];
                        }
                        else
                        {
                            // Only this path logs the activation warning for ERROR_UNLICENSE_COM;
                            // the code itself is still returned to the client.
                            if (error == (int)FXPDFError.ERROR_UNLICENSE_COM)
                            {
                                Logger.Warn("Form export feature can be used only when Evviria PDF Web Reader is activated, please use activation program to active it.");
                            }
                            outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                        }
                    }
                    else
                    {
                        outResponse = new ConversionResponse(ConversionState.Success, (FXPDFError)error);
                    }
                }
                
            }
            catch (Exception ex)
            {
                Logger.Error("Unexpected exception while export form data.", ex);
                outResponse = new ConversionResponse(ConversionState.ComException, FXPDFError.ERROR_Exception);
            }
            finally
            {
                if (pdfStream != null)
                {
                    pdfStream.Dispose();
                }
                if (outResponse == null)
                {
                    outResponse = new ConversionResponse(ConversionState.Success, FXPDFError.ERROR_UnKnown);
                }
                // The task is removed with the final state after every export attempt, including
                // failed imports that returned early.
                taskContext.Manager.RemoveTask(taskContext.Task, outResponse.State);
            }
        }
    }
}
