using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Conversion.Framework.Remoting;
using LitJson;
using Xunit;

namespace Evviria.Tests.Conversion
{
    /// <summary>Each request type through ConversionManager on PDFs in the farm's library.</summary>
    [Collection("Environment")]
    public class ConversionManagerTests : IClassFixture<ConversionFarm>
    {
        private readonly ConversionFarm _farm;

        /// <summary>
        /// Every test class calls TestFarm.Use() first. The shared "Environment" collection stops
        /// xUnit from running these classes in parallel against the one farm.
        /// </summary>
        public ConversionManagerTests(ConversionFarm farm)
        {
            TestFarm.Use();
            _farm = farm;
        }

        private ConversionResponse Process(AbstractConversionRequest request)
        {
            return _farm.Manager.ProcessRequest(request);
        }

        /// <summary>
        /// Both the state and the error code are checked here, so a failed conversion stops the
        /// test before its Data is decoded as UTF-8.
        /// </summary>
        private string Text(AbstractConversionRequest request)
        {
            ConversionResponse response = Process(request);
            Assert.Equal(ConversionState.Success, response.State);
            Assert.Equal(FXPDFError.ERROR_SUCCESS, response.ErrorCode);
            return Encoding.UTF8.GetString(response.Data);
        }

        /// <summary>The character codes of the page-text JSON, in order.</summary>
        private string PageChars(BaseDocument doc, int page, string password)
        {
            // Each entry of "texts" holds a "cs" array of character records, and index 4 of a
            // record is read as the character code. For example, page index 1 of TestPdfs.Text(3)
            // gives "Page2text": the spaces of "Page 2 text" have no records.
            JsonData texts = JsonMapper.ToObject(Text(new PageTextRequest(doc, page, password, false)))["texts"];
            return string.Concat(Enumerable.Range(0, texts.Count).SelectMany(i =>
                Enumerable.Range(0, texts[i]["cs"].Count).Select(j => (char)(int)texts[i]["cs"][j][4])));
        }

        private static BaseTask WaitForBatch(string description)
        {
            BaseTask[] tasks = null;
            // This polls 600 times at 100 ms, so a batch job has about 60 seconds to leave
            // Pending. Only the first task found for the description is checked.
            for (int i = 0; i < 600; i++)
            {
                if (ConversionFarm.Store.GetTaskByDescription(description, ref tasks) && tasks[0].TaskState != (int)ConversionState.Pending)
                {
                    return tasks[0];
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The batch job did not finish: " + description);
        }

        [Fact]
        public void ManifestAnswersPagesItsBatchJobLeavesPageFilesAndTheSyncJobStoresThem()
        {
            BaseDocument doc = ConversionFarm.Upload("manifest.pdf", TestPdfs.Text(3));
            DocMainfestRequest request = new DocMainfestRequest(doc, "", true, true);

            JsonData manifest = JsonMapper.ToObject(Text(request))["mainfest"];
            Assert.Equal(3, (int)manifest["pagecount"]);
            Assert.Equal(1, (int)manifest["dppinfo"]["doctype"]);

            // The batch task is stored under the request's query string as its description, so
            // that string finds it.
            BaseTask task = WaitForBatch(request.GetQueryString());
            Assert.Equal((int)ConversionState.ReadyToSyncToDataBase, task.TaskState);
            Assert.Equal(doc.GetDocHash(), task.TaskHash);
            Assert.StartsWith(ConversionFarm.CacheRoot, task.LocalCachePath);
            foreach (string name in new[] { "pagetext_0", "pagetext_2", "bgimg_2_1_1", "annots", "bookmark" })
            {
                Assert.True(File.Exists(Path.Combine(task.LocalCachePath, name)), name);
            }
            // The service hands the reader a file of the task, and none outside the cache folder.
            string outside = Path.Combine(TestFarm.Folder, "outside.txt");
            File.WriteAllText(outside, "not a cache item");
            BaseConversionService service = new BaseConversionService(null, _farm.Manager);
            Assert.Equal(ConversionState.Success, service.GetCacheItem(Path.Combine(task.LocalCachePath, "annots")).State);
            Assert.Equal(ConversionState.ItemNotGenerated, service.GetCacheItem(outside).State);
            Assert.Equal(ConversionState.ItemNotGenerated, ConversionFarm.ServiceApplication.GetCacheItem(outside).State);
            // The sync job's query finds the finished task.
            BaseTask[] toSync;
            // This is the same query the sync job runs: tasks of this server's URL in state
            // ReadyToSyncToDataBase.
            Assert.True(ConversionFarm.Store.GetTaskList(new Hashtable { { "ProcessServerUrl", ConversionFarm.ServiceApplication.Uri.ToString() }, { "TaskState", (int)ConversionState.ReadyToSyncToDataBase } }, out toSync));
            Assert.Contains(task.TaskID, toSync.Select(t => t.TaskID));

            // The sync job moves the files into the cache store under "<version>_<file>" and drops
            // the folder and the task.
            _farm.Manager.SyncCacheJobTimerElapsed(null, null);
            Assert.False(Directory.Exists(task.LocalCachePath));
            Assert.False(ConversionFarm.Store.GetTaskByDescription(request.GetQueryString(), ref toSync));
            MemoryStream cached = new MemoryStream();
            bool exists = false;
            DateTime created = DateTime.MinValue;
            Assert.True(ReaderAppContext.CacheStoreProvider.ReadCachedData(ReaderAppContext.CacheStoreProvider.GetCachedItem(doc, doc.Version + "_pagetext_1"), cached, ref exists, ref created));
            Assert.StartsWith("{\"pagenum\":1,", Encoding.UTF8.GetString(cached.ToArray()));
        }

        [Fact]
        public void PageImageIsAPngOfThePageAtTheZoom()
        {
            BaseDocument doc = ConversionFarm.Upload("image.pdf", TestPdfs.Text(2));

            // 1190 × 1684 is the A4 page of 595 × 842 points scaled by 2, which equals the zoom of
            // 1.5 times 96/72.
            ConversionResponse response = Process(new CreateBGImgRequest(doc, 1, 1.5f, false, "", false));

            Assert.Equal(FXPDFError.ERROR_SUCCESS, response.ErrorCode);
            using (Bitmap image = new Bitmap(new MemoryStream(response.Data)))
            {
                Assert.Equal(new Size(1190, 1684), image.Size);
            }
        }

        [Fact]
        public void PageTextHasTheCharactersOfThePage()
        {
            BaseDocument doc = ConversionFarm.Upload("text.pdf", TestPdfs.Text(3));

            Assert.Equal("Page2text", PageChars(doc, 1, ""));
        }

        [Fact]
        public void AnnotationsAndBookmarksOfTheDocument()
        {
            BaseDocument doc = ConversionFarm.Upload("annots.pdf", TestPdfs.Form());

            JsonData annots = JsonMapper.ToObject(Text(new DocAnnotsRequest(doc, "", false)))["annots"];
            Assert.Equal(1, annots.Count);
            Assert.Equal("Reviewed", (string)annots[0]["contents"]);

            JsonData bookmarks = JsonMapper.ToObject(Text(new DocBookmarksRequest(doc, "", false)));
            Assert.Equal("Chapter One", (string)bookmarks[0]["title"]);
            Assert.Equal(0, (int)bookmarks[0]["page"]);
        }

        [Fact]
        public void FormParseGivesWidgetXmlAndBackgroundAndExportCarriesImportedData()
        {
            BaseDocument doc = ConversionFarm.Upload("form.pdf", TestPdfs.Form());

            Assert.Contains("name", Text(new FormParseRequest(doc, 0, "page.xml", "", false)));
            byte[] background = Process(new FormParseRequest(doc, 0, "page.png", "", false)).Data;
            // The first four bytes of the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, background.Take(4));

            string xml = Text(new FormDataExportRequest(doc, "xml", "", ""));
            Assert.Contains("Alice", xml);
            Assert.Contains("Alice", Text(new FormDataExportRequest(doc, "fdf", "", "")));
            // The third argument is data imported before the export, so the edited XML brings
            // "Bob" into the result.
            Assert.Contains("Bob", Text(new FormDataExportRequest(doc, "xml", xml.Replace("Alice", "Bob"), "")));
        }

        [Fact]
        public void PasswordAndPageCountErrors()
        {
            BaseDocument secret = ConversionFarm.Upload("secret.pdf", TestPdfs.Encrypted("open"));
            Assert.Equal("Secret", PageChars(secret, 0, "open"));
            Assert.Equal(FXPDFError.ERROR_PDFPARSE_PASSWORD, Process(new PageTextRequest(secret, 0, "wrong", false)).ErrorCode);

            BaseDocument pages = ConversionFarm.Upload("pages.pdf", TestPdfs.Text(3));
            // A limit of 2 is below the document's 3 pages. The finally block raises it again so
            // later tests on the shared farm are not refused.
            ConversionFarm.SetServiceSetting("Evviria_MaxAvaliablePageCount", 2);
            try
            {
                Assert.Equal(FXPDFError.ERROR_PAGE_COUNT_EXCEED, Process(new DocBookmarksRequest(pages, "", false)).ErrorCode);
            }
            finally
            {
                ConversionFarm.SetServiceSetting("Evviria_MaxAvaliablePageCount", 10000);
            }
        }

        [Fact]
        public void ALiveTaskOrAFullQueueRefusesTheRequest()
        {
            BaseDocument doc = ConversionFarm.Upload("busy.pdf", TestPdfs.Text(1));
            DocMainfestRequest request = new DocMainfestRequest(doc, "", true, true);
            BaseTask other;
            // A live Pending task with the same description, owned by another server URL, makes
            // the manager's own task insert fail.
            Assert.True(ConversionFarm.Store.AddNewTask(request.GetQueryString(), (int)ConversionState.Pending, "", 0, true, "http://other/", "", out other));

            Assert.Equal(ConversionState.AddTaskStoreFailed, Process(request).State);

            // The limit is set before NewManager builds a manager, and the shared _farm.Manager is
            // not used for this request.
            ConversionFarm.SetServiceSetting("Evviria_MaxQueuedConversions", 0);
            try
            {
                Assert.Equal(ConversionState.ServiceBusy, _farm.NewManager().ProcessRequest(new PageTextRequest(doc, 0, "", false)).State);
            }
            finally
            {
                ConversionFarm.SetServiceSetting("Evviria_MaxQueuedConversions", 100);
            }
        }

        [Fact]
        public void AFailedBatchJobIsRetriedByTheRetryJob()
        {
            // Clearing the table leaves WaitForBatch and the retry job with only this test's task.
            ConversionFarm.Sql("DELETE FROM ConversionTask");
            BaseDocument doc = ConversionFarm.Upload("failing.pdf", TestPdfs.Text(1));
            // A plain file stands where the save folder should be. The request itself still
            // succeeds, but its batch job ends Failed.
            string blocked = Path.Combine(TestFarm.Folder, "not-a-folder");
            File.WriteAllText(blocked, "");
            ConversionFarm.SetServiceSetting("Evviria_PDF_DOC_SAVE_PATH", blocked);
            ConversionManager manager;
            try
            {
                manager = _farm.NewManager();
            }
            finally
            {
                // The setting is restored at once, because the manager built above keeps the
                // blocked path.
                ConversionFarm.SetServiceSetting("Evviria_PDF_DOC_SAVE_PATH", ConversionFarm.CacheRoot);
            }
            DocMainfestRequest request = new DocMainfestRequest(doc, "", true, true);

            Assert.Equal(ConversionState.Success, manager.ProcessRequest(request).State);

            BaseTask task = WaitForBatch(request.GetQueryString());
            Assert.Equal((int)ConversionState.Failed, task.TaskState);

            // The retry job takes it up again: one more try, which fails the same way.
            manager.TaskJobTimerElapsed(null, null);
            task = WaitForBatch(request.GetQueryString());
            Assert.Equal((int)ConversionState.Failed, task.TaskState);
            // One run of the retry job gives exactly one retry.
            Assert.Equal(1, task.RetryedTimes);
        }

        [Fact]
        public void ARetriedTaskWhoseDocumentIsGoneFreesItsQueueSlot()
        {
            ConversionFarm.Sql("DELETE FROM ConversionTask");
            // With one queue slot, the request below is refused as ServiceBusy unless the gone
            // task's retry gives its slot back.
            ConversionFarm.SetServiceSetting("Evviria_MaxQueuedConversions", 1);
            ConversionManager manager;
            try
            {
                manager = _farm.NewManager();
            }
            finally
            {
                ConversionFarm.SetServiceSetting("Evviria_MaxQueuedConversions", 100);
            }
            // A failed task of a document whose site has since been deleted.
            string gone = EvviriaHttpUtils.EncryptQueryString("docid=" + Guid.NewGuid() + "&webid=" + Guid.NewGuid() + "&siteid=" + Guid.NewGuid() + "&v=");
            BaseTask task;
            // The task is Failed, may be retried and belongs to this server, so the retry job
            // picks it up.
            Assert.True(ConversionFarm.Store.AddNewTask("gone", (int)ConversionState.Failed, gone, 0, true, ConversionFarm.ServiceApplication.Uri.ToString(), "", out task));

            manager.TaskJobTimerElapsed(null, null);

            BaseDocument doc = ConversionFarm.Upload("after-gone.pdf", TestPdfs.Text(1));
            Assert.Equal(ConversionState.Success, manager.ProcessRequest(new PageTextRequest(doc, 0, "", false)).State);
        }

        [Fact]
        public void FileReadIsAtItsEndOnlyOnceEveryByteIsRead()
        {
            // After the first of two bytes is read, IsEOF stays false; it turns true only after
            // the last byte.
            FWR_FileRead reader = new FWR_FileRead(new MemoryStream(new byte[] { 1, 2 }));
            // Unmanaged buffer for ReadBlock, freed in the finally block.
            IntPtr buffer = Marshal.AllocHGlobal(2);
            try
            {
                Assert.Equal(1, reader.ReadBlock(buffer, 1));
                Assert.False(reader.IsEOF());
                Assert.Equal(1, reader.ReadBlock(buffer, 1));
                Assert.True(reader.IsEOF());
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
