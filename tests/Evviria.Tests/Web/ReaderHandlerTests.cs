/*
 * Drives the reader's HTTP handlers and its reader page in process through the WebFarm fixture,
 * against PDFs added to the farm's library with per-user rights. Most tests request the document's
 * manifest first; that request starts conversion and, as the page-image test shows, stores in the
 * session the password other handlers need. Later handlers may answer 202, an empty body or an
 * error body while conversion runs, so Until repeats those requests. Web application properties
 * switch features and watermarks, and they are removed in finally so other tests see the defaults.
 * JSON answers are parsed with LitJson and checked field by field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.UI.HtmlControls;
using Evviria.Tests.Conversion;
using Evviria.WebReader.Common;
using Evviria.WebReader.Conversion.Framework;
using Evviria.WebReader.Web;
using Evviria.WebReader.Web.Handler;
using Evviria.WebReader.Web.Handler.Impl;
using LitJson;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Evviria.Tests.Web
{
    /// <summary>The reader's handlers answering requests for PDFs in the farm's library.</summary>
    [Collection("Environment")]
    public class ReaderHandlerTests : IClassFixture<WebFarm>
    {
        /// <summary>
        /// View alone gives a manifest with CanDownload 0; Open, which adds OpenItems, gives 1.
        /// </summary>
        private const SPBasePermissions View = SPBasePermissions.ViewListItems;
        private const SPBasePermissions Open = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems;
        /// <summary>
        /// Compared with the first four bytes of each image body returned.
        /// </summary>
        private static readonly byte[] Png = { 0x89, (byte)'P', (byte)'N', (byte)'G' };
        private readonly WebFarm _farm;

        /// <summary>
        /// The WebFarm fixture is shared by every test in the class, but Use still runs for each
        /// test so the environment points at this run's farm folder.
        /// </summary>
        public ReaderHandlerTests(WebFarm farm)
        {
            TestFarm.Use();
            _farm = farm;
        }

        /// <summary>
        /// The page name is the handler's class name plus .ashx; fileid is always sent, escaped,
        /// with null becoming empty, and query is appended right after it, so it must begin with
        /// &amp;.
        /// </summary>
        private WebAnswer Get(IHttpHandler handler, string fileid, string query = "", string form = null, Dictionary<string, string> headers = null, string user = "alice")
        {
            string page = handler.GetType().Name + ".ashx";
            return _farm.Run(handler, user, page, "fileid=" + Uri.EscapeDataString(fileid ?? "") + query, form, headers);
        }

        /// <summary>
        /// A password, when given, is posted as the form field psd; null sends no form.
        /// </summary>
        private WebAnswer Manifest(string fileid, string user = "alice", string password = null)
        {
            return Get(new DocMainfestHandler(), fileid, "", password == null ? null : "psd=" + password, null, user);
        }

        /// <summary>Asks again while the answer says the conversion the manifest started is still running.</summary>
        private static WebAnswer Until(Func<WebAnswer> request, Func<WebAnswer, bool> busy)
        {
            // At most 100 retries 100 ms apart, about ten seconds; the last answer is returned
            // even if still busy, so the caller's assertions report the timeout.
            WebAnswer answer = request();
            for (int i = 0; i < 100 && busy(answer); i++)
            {
                Thread.Sleep(100);
                answer = request();
            }
            return answer;
        }

        [Fact]
        public void ManifestOfALibraryPdf()
        {
            string fileid = WebFarm.AddPdf("manifest.pdf", TestPdfs.Text(2), "*", Open);

            WebAnswer answer = Manifest(fileid);

            Assert.Equal(200, answer.Status);
            JsonData json = JsonMapper.ToObject(answer.Text);
            // Error 0 means the manifest was built; otherwise the answer text becomes the failure
            // message.
            Assert.True(0 == (int)json["error"], answer.Text);
            Assert.Equal(1, (int)json["CanDownload"]);
            // docinfo is a JSON string inside the JSON answer, so it is parsed a second time.
            Assert.Equal(2, (int)JsonMapper.ToObject((string)json["docinfo"])["mainfest"]["pagecount"]);
            // The first answer comes from conversion, not from the cache, so it carries no
            // createdTime.
            Assert.False(json.Keys.Contains("createdTime"));

            // The conversion's result goes into the cache site; a later request is answered from it.
            JsonData cached = JsonMapper.ToObject(Until(() => Manifest(fileid), a => !a.Text.Contains("createdTime")).Text);
            Assert.Equal((string)json["docinfo"], (string)cached["docinfo"]);
            // createdTime is compared with UTC ticks, so a cached value cannot be later than now.
            Assert.True((long)cached["createdTime"] <= DateTime.UtcNow.Ticks);
        }

        [Fact]
        public void RightsRunBothWays()
        {
            // The rights come as user and permission pairs: viewer may only view, nobody has an
            // empty mask, and * gets Open.
            string fileid = WebFarm.AddPdf("rights.pdf", TestPdfs.Text(1), "viewer", View, "nobody", SPBasePermissions.EmptyMask, "*", Open);

            WebAnswer viewer = Manifest(fileid, "viewer");
            Assert.True(200 == viewer.Status, viewer.Text);
            Assert.Equal(0, (int)JsonMapper.ToObject(viewer.Text)["CanDownload"]);
            // A user with no rights and a missing fileid both get 404.
            Assert.Equal(404, Manifest(fileid, "nobody").Status);
            Assert.Equal(404, Manifest(null).Status);
        }

        [Fact]
        public void PasswordOfAProtectedPdf()
        {
            string fileid = WebFarm.AddPdf("secret.pdf", TestPdfs.Encrypted("open"), "*", Open);

            // No password and a wrong one are both refused with the password parse error and
            // status 0.
            foreach (string wrong in new[] { null, "nope" })
            {
                JsonData refused = JsonMapper.ToObject(Manifest(fileid, "alice", wrong).Text);
                Assert.Equal((int)FXPDFError.ERROR_PDFPARSE_PASSWORD, (int)refused["error"]);
                Assert.Equal(0, (int)refused["status"]);
            }
            Assert.Equal(0, (int)JsonMapper.ToObject(Manifest(fileid, "alice", "open").Text)["error"]);

            // The session now holds the password; the page is converted with it.
            WebAnswer image = Get(new PageBgImgHandler(), fileid, "&page=0&zoom=1");
            Assert.True(200 == image.Status, image.Status + " " + image.Text);
            Assert.Equal(Png, image.Body.Take(4));

            // Once the manifest is cached, a wrong password is still refused.
            Until(() => Manifest(fileid, "alice", "open"), a => !a.Text.Contains("createdTime"));
            Assert.Equal((int)FXPDFError.ERROR_PDFPARSE_PASSWORD, (int)JsonMapper.ToObject(Manifest(fileid, "alice", "nope").Text)["error"]);
        }

        [Fact]
        public void ForwardPermissionNeedsPasswordOnlyWhenOneWasAdded()
        {
            // The need for a password follows only from PER_PASSWORD_ADDED: a new handler does not
            // need one.
            DefaultForwardPemissionHandler permission = new DefaultForwardPemissionHandler();
            Assert.False(permission.IsNeedPassword());
            permission.SetPermission(FXForwadPemission.PER_PASSWORD_ADDED);
            Assert.True(permission.IsNeedPassword());
        }

        [Fact]
        public void FeaturesSettingGatesAnnotations()
        {
            string fileid = WebFarm.AddPdf("annots.pdf", TestPdfs.Form(), "*", Open);
            Assert.Equal(200, Manifest(fileid).Status);
            SPWebApplication app = WebFarm.WebApplication;
            // All plugins but Annot; with annotations off, the annotations handler answers 503.
            app.Properties["Evviria_Features"] = EReaderPlugin.All & ~EReaderPlugin.Annot;
            app.Update();
            try
            {
                Assert.Equal(503, Get(new DocAnnotsHandler(), fileid).Status);
            }
            finally
            {
                // Removing the property brings back the default feature set, under which the same
                // request succeeds.
                app.Properties.Remove("Evviria_Features");
                app.Update();
            }

            WebAnswer annots = Get(new DocAnnotsHandler(), fileid);
            Assert.True(200 == annots.Status, annots.Text);
            // AnnotData is a JSON string that includes the form PDF's annotation text.
            Assert.Contains("Reviewed", (string)JsonMapper.ToObject(annots.Text)["AnnotData"]);
        }

        [Fact]
        public void BookmarksOfALibraryPdf()
        {
            string fileid = WebFarm.AddPdf("bookmarks.pdf", TestPdfs.Form(), "*", Open);
            Assert.Equal(200, Manifest(fileid).Status);

            WebAnswer answer = Get(new DocBookmarksHandler(), fileid);

            Assert.True(200 == answer.Status, answer.Text);
            // BookmarkInfo is a JSON string that includes the form PDF's bookmark title.
            Assert.Contains("Chapter One", (string)JsonMapper.ToObject(answer.Text)["BookmarkInfo"]);
        }

        [Fact]
        public void PageImageIsPngAndRevalidates()
        {
            string fileid = WebFarm.AddPdf("page.pdf", TestPdfs.Text(1), "*", Open);
            // Before the manifest the session holds no password for the document.
            Assert.Equal(404, Get(new PageBgImgHandler(), fileid, "&page=0&zoom=1").Status);
            Assert.Equal(200, Manifest(fileid).Status);
            // A page request without zoom is also refused with 404.
            Assert.Equal(404, Get(new PageBgImgHandler(), fileid, "&page=0").Status);

            // 202 means the page is still being converted.
            WebAnswer image = Until(() => Get(new PageBgImgHandler(), fileid, "&page=0&zoom=1"), a => a.Status == 202);

            Assert.True(200 == image.Status, image.Status + " " + image.Text);
            Assert.Equal("image/png", image.ContentType);
            Assert.Equal(Png, image.Body.Take(4));
            // Sending the ETag back as If-None-Match gets a 304.
            var revalidate = new Dictionary<string, string> { { "If-None-Match", image.Headers["ETag"] } };
            Assert.Equal(304, Get(new PageBgImgHandler(), fileid, "&page=0&zoom=1", null, revalidate).Status);

            // With a watermark the image is drawn on for each user and is not for the client to keep.
            SPWebApplication app = WebFarm.WebApplication;
            app.Properties["Evviria_WatermarkType"] = EDynamicWatermarkType.AccountDynamicWatermark;
            app.Update();
            try
            {
                // The same If-None-Match is sent, yet the watermarked answer is a full 200 with no
                // ETag, and its bytes differ from the unmarked image.
                WebAnswer marked = Get(new PageBgImgHandler(), fileid, "&page=0&zoom=1", null, revalidate);
                Assert.Equal(200, marked.Status);
                Assert.False(marked.Headers.ContainsKey("ETag"));
                Assert.Equal(Png, marked.Body.Take(4));
                Assert.NotEqual(image.Body, marked.Body);
            }
            finally
            {
                app.Properties.Remove("Evviria_WatermarkType");
                app.Update();
            }
        }

        [Fact]
        public void IpWatermarkIsTheClientsAddress()
        {
            Assert.Equal("192.0.2.1", DefaultWebReaderStoreProvider.GetIPV4FromIP("192.0.2.1"));
            // An address that could not be read leaves the watermark empty, not the server's address.
            Assert.Equal("", DefaultWebReaderStoreProvider.GetIPV4FromIP(""));
        }

        [Fact]
        public void SearchHonoursCaseAndWholeWord()
        {
            string fileid = WebFarm.AddPdf("search.pdf", TestPdfs.Text(1), "*", Open);
            Assert.Equal(200, Manifest(fileid).Status);
            // Parameters are posted as form fields; bCase and bWord take 1 or 0 for match case and
            // whole word, searching one page from page 0.
            Func<string, int, int, WebAnswer> search = (key, matchCase, wholeWord) => Get(new SearchTextHandler(), fileid, "",
                "key=" + key + "&page=0&charIndex=0&pageCnt=1&firstPage=0&bDown=1&bCase=" + matchCase + "&bWord=" + wholeWord);

            // No match and text not yet converted both answer an empty body.
            JsonData found = JsonMapper.ToObject(Until(() => search("page", 0, 0), a => a.Body.Length == 0).Text);

            // The case-insensitive search finds page on page 0; matching case turns the same key
            // into no match, and tex is found except as a whole word.
            Assert.True((bool)found["find"]);
            Assert.Equal(0, (int)found["pages"][0]["pagenum"]);
            Assert.Equal("", search("page", 1, 0).Text);
            Assert.True((bool)JsonMapper.ToObject(search("tex", 0, 0).Text)["find"]);
            Assert.Equal("", search("tex", 0, 1).Text);
        }

        [Fact]
        public void FormXmlWidgetImageAndDataExport()
        {
            string fileid = WebFarm.AddPdf("form.pdf", TestPdfs.Form(), "*", Open);
            Assert.Equal(200, Manifest(fileid).Status);

            // The form XML answer contains Error= while conversion runs.
            WebAnswer xml = Until(() => Get(new FormXmlHandler(), fileid, "&page=0"), a => a.Text.Contains("Error="));
            Assert.StartsWith("<Pages><Page PageNo=\"0\">", xml.Text);
            Assert.Contains("name", xml.Text);
            WebAnswer widgets = Until(() => Get(new FormWidgetBgIMGHandler(), fileid, "&page=0"), a => a.Status == 202);
            Assert.Equal(Png, widgets.Body.Take(4));

            var browser = new Dictionary<string, string> { { "User-Agent", "Mozilla/5.0" } };
            // An empty formdata with filetype=xml exports the form's current values, including
            // Alice, as an attachment named after the PDF with an xml extension.
            WebAnswer data = Get(new ExportFormDataHandler(), fileid, "&filetype=xml&formdata=", null, browser);
            Assert.Equal("text/html;charset=utf-8", data.ContentType);
            Assert.Equal("attachment;filename=\"form.xml\"", data.Headers["Content-Disposition"]);
            Assert.Contains("Alice", data.Text);
            // The exported XML with Alice changed to Bob is escaped twice into formdata and
            // exported as fdf, whose text then carries Bob.
            Assert.Contains("Bob", Get(new ExportFormDataHandler(), fileid, "&filetype=fdf&formdata=" + Uri.EscapeDataString(Uri.EscapeDataString(data.Text.Replace("Alice", "Bob"))), null, browser).Text);
            // filetype=pdf returns a PDF, as its %PDF header shows.
            Assert.StartsWith("%PDF", Get(new ExportFormDataHandler(), fileid, "&filetype=pdf&formdata=", null, browser).Text);
        }

        [Fact]
        public void SourceDocumentIsNotServed()
        {
            string fileid = WebFarm.AddPdf("source.pdf", TestPdfs.Text(1), "*", Open);
            Assert.Equal(200, Manifest(fileid).Status);

            // The source handler answers 404 even for a user with Open rights.
            Assert.Equal(404, Get(new SourceDocHandler(), fileid).Status);
        }

        /// <summary>The page as its markup builds it: the code-behind with the server form "form1".</summary>
        private static Reader1_1 ReaderPage()
        {
            // form1 is a private field, so reflection sets it to the form added to the page, as
            // the markup would.
            Reader1_1 page = new Reader1_1();
            HtmlForm form = new HtmlForm { ID = "form1" };
            page.Controls.Add(form);
            typeof(Reader1_1).GetField("form1", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, form);
            return page;
        }

        [Fact]
        public void ReaderPageHandsItsQueryToTheViewer()
        {
            // The fileid a%27b decodes to a'b, which exercises escaping into the page's script.
            string shown = _farm.Run(ReaderPage(), "alice", "Reader1.1.aspx", "fileid=a%27b&lang=en&pi=1&d=7").Text;

            Assert.Contains("document.getElementById('fileid').value='a\\u0027b';document.getElementById('lang').value='en';"
                + "document.getElementById('pishow').value='1';document.getElementById('docid').value='7';", shown);
            // Without fileid no setting is sent.
            Assert.DoesNotContain(".value=", _farm.Run(ReaderPage(), "alice", "Reader1.1.aspx", "lang=en").Text);
        }
    }
}
