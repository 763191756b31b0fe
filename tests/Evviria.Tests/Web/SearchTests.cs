/*
 * Tests text search on a two-page PDF through the reader's handlers and through the find tool and
 * text page classes directly. TwoPages adds the PDF, opens its manifest, then polls Search until
 * hits on both pages show that their text is ready. Search posts one find request to
 * SearchTextHandler and cuts the JSON answer down to "pagenum:curindex". PagesHandler calls the
 * find tool's page search on a real request's document. TextPage builds a text page from JSON so
 * that abstracts can be checked without a document.
 */
using System;
using System.Text;
using System.Threading;
using System.Web;
using Evviria.Tests.Conversion;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Web;
using Evviria.WebReader.Web.ConversionClient;
using LitJson;
using Microsoft.SharePoint;
using Xunit;

namespace Evviria.Tests.Web
{
    /// <summary>Text search of a library PDF: find next and previous through the handler, and the find tool's page range and abstracts.</summary>
    [Collection("Environment")]
    public class SearchTests : IClassFixture<WebFarm>
    {
        /// <summary>
        /// Granted to every login ("*") in TwoPages, so that user "alice" can open the PDF.
        /// </summary>
        private const SPBasePermissions Open = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems;
        private readonly WebFarm _farm;

        public SearchTests(WebFarm farm)
        {
            TestFarm.Use();
            _farm = farm;
        }

        private WebAnswer Get(IHttpHandler handler, string fileid, string form = null)
        {
            // The page name is the handler's class name plus ".ashx", and the fileid is escaped
            // because it is an encrypted query string.
            return _farm.Run(handler, "alice", handler.GetType().Name + ".ashx", "fileid=" + Uri.EscapeDataString(fileid), form);
        }

        /// <summary>"page:current result" of the page the search answers with, "" for no match.</summary>
        private string Search(string fileid, string key, int page, int charIndex, int down)
        {
            // Both pages are searched (pageCnt=2 from firstPage=0) without case or whole-word
            // matching; bDown 1 searches forward and 0 backward.
            string text = Get(new SearchTextHandler(), fileid, "key=" + key + "&page=" + page + "&charIndex=" + charIndex
                + "&pageCnt=2&firstPage=0&bDown=" + down + "&bCase=0&bWord=0").Text;
            // An empty body means no match; otherwise only the first page entry is read.
            JsonData found = text == "" ? null : JsonMapper.ToObject(text)["pages"][0];
            return found == null ? "" : (int)found["pagenum"] + ":" + (int)found["curindex"];
        }

        /// <summary>"Page 1 text" and "Page 2 text", opened and with both pages' text converted.</summary>
        private string TwoPages(string name)
        {
            string fileid = WebFarm.AddPdf(name, TestPdfs.Text(2), "*", Open);
            Assert.Equal(200, Get(new DocMainfestHandler(), fileid).Status);
            // Polls up to 100 times at 100 ms (about 10 s) until "2" is found at page 1 hit 0 and
            // a search from page 1 for "1" wraps to page 0 hit 0, so both pages have text. If time
            // runs out, the loop still ends and later asserts fail.
            for (int i = 0; i < 100 && (Search(fileid, "2", 0, 0, 1) != "1:0" || Search(fileid, "1", 1, 0, 1) != "0:0"); i++)
            {
                Thread.Sleep(100);
            }
            return fileid;
        }

        [Fact]
        public void FindNextAndPreviousGoFromTheStartChar()
        {
            // "e" is at chars 3 and 8 of each page.
            string fileid = TwoPages("next.pdf");

            Assert.Equal("0:0", Search(fileid, "e", 0, 0, 1));
            // Forward from char 4 skips the hit at 3, so the next hit is the one at 8, which is
            // hit 1.
            Assert.Equal("0:1", Search(fileid, "e", 0, 4, 1));
            // Past char 8 page 0 has no more hits, so the search goes on to page 1's first hit.
            Assert.Equal("1:0", Search(fileid, "e", 0, 9, 1));
            // From the last page, a forward search wraps round to page 0.
            Assert.Equal("0:0", Search(fileid, "e", 1, 9, 1));
            Assert.Equal("1:1", Search(fileid, "e", 1, 0, 0));
            Assert.Equal("1:0", Search(fileid, "e", 1, 5, 0));
            // Backward from char 2 on page 1 passes its hit at 3 and lands on page 0's last hit.
            Assert.Equal("0:1", Search(fileid, "e", 1, 2, 0));
            // Backward from before the only hit wraps round to it.
            Assert.Equal("0:0", Search(fileid, "1", 0, 2, 0));
        }

        /// <summary>
        /// Subclassed so the test can set the search flags and call the page search directly.
        /// </summary>
        private class FindTool : CFX_FindTool
        {
            public FindTool(BaseDocument doc) : base(doc, 0) { }

            public string Pages(string key, ulong flags, int pageCount, int start, int end)
            {
                string json = "";
                // Flags set to 1 gives case matching, as the last assert of
                // PageSearchTakesTheEndPage relies on.
                SetSearchInfo(new SCH_INFO { _dwFlags = flags });
                SearchPages(key, pageCount, start, end, ref json);
                return json;
            }
        }

        /// <summary>Runs the find tool's page search on the request's document.</summary>
        private class PagesHandler : IHttpHandler
        {
            public string Key = "text";
            public ulong Flags;
            public int Start, End;

            public void ProcessRequest(HttpContext context)
            {
                BaseDocument doc = ReaderAppContext.DocStore.GetDocument(context);
                doc.SetUser(ReaderAppContext.UserStore.GetUser(context));
                // Searches a page count of 2, between Start and End.
                context.Response.Write(new FindTool(doc).Pages(Key, Flags, 2, Start, End));
            }

            public bool IsReusable
            {
                get { return false; }
            }
        }

        [Fact]
        public void PageSearchTakesTheEndPage()
        {
            string fileid = TwoPages("pages.pdf");

            // End is inclusive: 0 to 1 gives two page entries, the second being page 1.
            JsonData both = JsonMapper.ToObject(Get(new PagesHandler { Start = 0, End = 1 }, fileid).Text)["pages"];
            Assert.Equal(2, both.Count);
            Assert.Equal(1, (int)both[1]["pagenum"]);
            Assert.Equal(1, (int)JsonMapper.ToObject(Get(new PagesHandler { Start = 1, End = 1 }, fileid).Text)["pages"][0]["pagenum"]);
            // Matching case, as the search tool is set to.
            Assert.Equal("", Get(new PagesHandler { Key = "Text", Flags = 1, Start = 0, End = 1 }, fileid).Text);
        }

        /// <summary>A page of one line, its words one char apart, as the engine gives them.</summary>
        private static CFX_TextPage TextPage(string line)
        {
            StringBuilder json = new StringBuilder("{\"pagenum\":0,\"texts\":[");
            int at = 0;
            foreach (string word in line.Split(' '))
            {
                // Each word is one text object whose oi and ci are its first char's offset in the
                // line. For "Page 1 text" these are 0, 5 and 7.
                json.Append(at == 0 ? "" : ",").Append("{\"li\":0,\"oi\":" + at + ",\"ci\":" + at + ",\"cs\":[");
                for (int i = 0; i < word.Length; i++)
                {
                    // Each char's box is [at+i+0.5, 0.5, 1.5, 1.5] followed by its char code, so
                    // the chars sit one unit apart.
                    json.Append(i == 0 ? "" : ",").Append("[" + (at + i) + ".5,0.5,1.5,1.5," + (int)word[i] + "]");
                }
                json.Append("]}");
                // The extra 1 accounts for the space that the split removed.
                at += word.Length + 1;
            }
            CFX_TextPage page = new CFX_TextPage();
            Assert.True(page.Init(json.Append("]}").ToString()));
            return page;
        }

        private static string Abstract(CFX_TextPage page, string key)
        {
            SCH_CONTEXT found = page.FindFirst(new SCH_INFO { _szFindWhat = key });
            FINDRESULT result = new FINDRESULT();
            // FindFirst only sets up the search; FindNext moves it to the first match, which the
            // abstract is built from.
            Assert.True(page.FindNext(ref found, ref result));
            return page.GetFindTextAbstract(found);
        }

        [Fact]
        public void AbstractIsTheMatchAndTheWordsAfterIt()
        {
            // Words before the match are dropped, and so is "fifteen" at the end.
            Assert.Equal("three four five six seven eight nine ten eleven twelve thirteen fourteen",
                Abstract(TextPage("one two three four five six seven eight nine ten eleven twelve thirteen fourteen fifteen"), "three"));
            // A match at the end of the line yields only itself.
            Assert.Equal("text", Abstract(TextPage("Page 1 text"), "text"));
        }
    }
}
