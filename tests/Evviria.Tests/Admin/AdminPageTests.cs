/*
 * Drives the administration pages through the shared AdminSite fixture, which gets pages and posts
 * forms by field name. Each test then checks what the page stored in farm, web-application or
 * service-application settings, and what the page shows when it is opened again. Service tests
 * first activate the installer feature through SPShell.Program.Main, taking the same command path
 * as the shell. A refused post is expected to return status 200 with a validator or error message
 * and to leave stored values unchanged. An accepted post is expected to redirect, which the tests
 * check through Location.
 */
using System;
using System.Linq;
using Evviria.WebReader.Common;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Intergration.Sharepoint.Client;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Evviria.Tests.Admin
{
    /// <summary>The Central Administration pages (issue 10), opened and posted back in a browser's way.</summary>
    [Collection("Environment")]
    public class AdminPageTests : IClassFixture<AdminSite>
    {
        private readonly AdminSite _site;

        /// <summary>
        /// xUnit builds a new instance for every test, so TestFarm.Use runs before each test, while
        /// the AdminSite fixture is created once and shared by the whole class.
        /// </summary>
        public AdminPageTests(AdminSite site)
        {
            TestFarm.Use();
            _site = site;
        }

        /// <summary>
        /// The service is looked up on every access, so a test sees it only after EnableService has
        /// activated the feature.
        /// </summary>
        private static ConversionService Service
        {
            get { return SPFarm.Local.Services.GetValue<ConversionService>(); }
        }

        private static void EnableService()
        {
            SPShell.Program.Main(new[] { "Enable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller" });
        }

        [Fact]
        public void ManageSavesTheNumbersTheServiceReads()
        {
            EnableService();
            string page = "/_admin/EvviriaWebReaderService/Manage.aspx?type=manage&id="
                + Service.Applications.GetValue<ConversionServiceApplication>(ServiceAppHelper.DefaultEvviriaServiceAppName).Id;
            // The width is read before any post so that the final check can show the refused post
            // changed nothing.
            string width = _site.Get(page).Fields["TB_MAX_IMAGE_WIDTH"];

            // A non-number keeps the page, with its error.
            AdminPage refused = _site.Post(page, "OkButton", "TB_MAX_IMAGE_WIDTH", "wide");
            Assert.Equal(200, refused.Status);
            Assert.Matches("<span id=\"Validator_MAX_IMAGE_WIDTH\"[^>]*>Enter a whole number.</span>", refused.Html);

            // This post sets only the queue limit, and 77 is then checked twice: in the
            // application's Evviria_MaxQueuedConversions setting and in the field of a freshly
            // loaded page.
            AdminPage done = _site.Post(page, "OkButton", "TB_MaxQueuedConversions", "77");
            Assert.Equal("/_admin/ServiceApplications.aspx", done.Location);
            int queued;
            Assert.True(Service.Applications.GetValue<ConversionServiceApplication>(ServiceAppHelper.DefaultEvviriaServiceAppName)
                .GetSettingValue("Evviria_MaxQueuedConversions", out queued));
            Assert.Equal(77, queued);
            // Shown again from the application; the refused post was not saved.
            AdminPage shown = _site.Get(page);
            Assert.Equal("77", shown.Fields["TB_MaxQueuedConversions"]);
            Assert.Equal(width, shown.Fields["TB_MAX_IMAGE_WIDTH"]);
        }

        [Fact]
        public void WebApplicationPropertiesSavesWatermarkAndFeatures()
        {
            SPWebApplication webApp = SPWebApplication.Lookup(new Uri("http://localhost:8080/"));
            string page = "/_admin/Evviria.WebReader.Sharepoint/WebApplicationsProperties.aspx?ID=" + webApp.Id;

            // CB_FindSupported and CB_ThumbnailSupported are posted as null, and the test then
            // expects the FindTool bit to be clear; CB_BookmarkSupported is "on" and must set both
            // Bookmark and NavigationPanel.
            AdminPage done = _site.Post(page, "OkButton", "CB_Addwatermark", "on", "WatermarkType", "RB_DynamicWatermarkDate",
                "TB_WatermarkMoreContent_FontSize", "30", "TB_WatermarkMoreContent_Color", "ff000080",
                "CB_FindSupported", null, "CB_ThumbnailSupported", null, "CB_BookmarkSupported", "on");
            Assert.Equal("/_admin/WebApplicationList.aspx", done.Location);
            // The web application is looked up again so that the assertions read the saved
            // properties rather than the instance fetched before the post.
            webApp = SPWebApplication.Lookup(new Uri("http://localhost:8080/"));
            Assert.Equal(EDynamicWatermarkType.DateDynamicWatermark, (int)webApp.Properties["Evviria_WatermarkType"]);
            Assert.Equal(30, (int)webApp.Properties["Evviria_WatermarkFontSize"]);
            // The colour is posted as RGBA hex text, and the test expects the stored value to be
            // RGBA2ARGB of it rather than the posted number unchanged.
            Assert.Equal(ColorUtils.RGBA2ARGB(0xff000080), (uint)webApp.Properties["Evviria_WatermarkColor"]);
            int features = (int)webApp.Properties["Evviria_Features"];
            Assert.Equal(0, features & EReaderPlugin.FindTool);
            // Bookmarks bring the navigation panel with them.
            Assert.Equal(EReaderPlugin.Bookmark | EReaderPlugin.NavigationPanel, features & (EReaderPlugin.Bookmark | EReaderPlugin.NavigationPanel));
            Assert.Equal("30", _site.Get(page).Fields["TB_WatermarkMoreContent_FontSize"]);

            // Only the font size is invalid here: the test expects no validator message for the
            // rotation value 1.5, and the stored font size must still be 30.
            AdminPage refused = _site.Post(page, "OkButton", "TB_WatermarkMoreContent_FontSize", "big", "TB_WatermarkMoreContent_Rotation", "1.5");
            Assert.Equal(200, refused.Status);
            Assert.Matches("<span id=\"Validator_WatermarkMoreContent_FontSize\"[^>]*>Enter a whole number.</span>", refused.Html);
            Assert.DoesNotMatch("<span id=\"Validator_WatermarkMoreContent_Rotation\"[^>]*>Enter", refused.Html);
            Assert.Equal(30, (int)SPWebApplication.Lookup(new Uri("http://localhost:8080/")).Properties["Evviria_WatermarkFontSize"]);
        }

        [Fact]
        public void AdminSettingsSavesTheDatabaseOnlyOnceItConnects()
        {
            // Clearing the stored connection first gives the refused post a known baseline, an
            // empty user name, to compare against.
            SharepointHelper.UpdateDatabseSettings("", "", "", "", true);
            string page = "/_layouts/Evviria.WebReader.Sharepoint/AdminSettings.aspx";
            string user;

            // The wrong password must keep the page open with a non-empty error label, and the
            // farm's user name setting must stay empty.
            AdminPage refused = _site.Post(page, "BtnOK", "txtSqlIns", "127.0.0.1", "txtDBName", "EvviriaWebReader", "txtUser", "evviria", "txtPwd", "wrong");
            Assert.Equal(200, refused.Status);
            Assert.Matches("<span id=\"LabelErrorMessage\"[^>]*>[^<]+</span>", refused.Html);
            Assert.True(SPFarm.Local.GetSettingValue(SharepointHelper.DataBaseUserNameKey, out user));
            Assert.Equal("", user);

            AdminPage done = _site.Post(page, "BtnOK", "txtSqlIns", "127.0.0.1", "txtDBName", "EvviriaWebReader", "txtUser", "evviria", "txtPwd", "evviria");
            Assert.Equal("/generalapplicationsettings.aspx", done.Location);
            AdminPage shown = _site.Get(page);
            Assert.Equal("127.0.0.1", shown.Fields["txtSqlIns"]);
            Assert.Equal("evviria", shown.Fields["txtUser"]);
        }

        [Fact]
        public void CreateMakesAnApplicationAndProxyInTheChosenPool()
        {
            EnableService();
            string page = "/_admin/EvviriaWebReaderService/Create.aspx";
            // The pool box is found as the field whose value is prefilled with EvviriaAPPPoolName,
            // and its key is then used to post a different pool name.
            string poolBox = _site.Get(page).Fields.First(f => f.Value == IisWebServiceApplicationPoolSectionEx.EvviriaAPPPoolName).Key;
            try
            {
                // Since "Evviria Test Pool" is not yet in the farm, the page must create a new
                // pool of that name; the assertions then check the application, the pool's account
                // and an online proxy.
                AdminPage done = _site.Post(page, "OkButton", "TxtServiceApplicationName", "Second Conversion Service", poolBox, "Evviria Test Pool");
                Assert.Equal("/_admin/ServiceApplications.aspx", done.Location);
                ConversionServiceApplication app = Service.Applications.GetValue<ConversionServiceApplication>("Second Conversion Service");
                Assert.Equal(SPObjectStatus.Online, app.Status);
                Assert.Equal("Evviria Test Pool", app.ApplicationPool.Name);
                Assert.Equal("NetworkService", app.ApplicationPool.ProcessAccount.LoginName);
                ConversionServiceApplicationProxy proxy = SPServiceApplicationProxyGroup.Default.Proxies.OfType<ConversionServiceApplicationProxy>()
                    .Single(p => p.Name == "Second Conversion Service Proxy");
                Assert.Equal(SPObjectStatus.Online, proxy.Status);
                // The new proxy must hang under the farm's single ConversionServiceProxy, which
                // the test matches by Id.
                Assert.Equal(SPFarm.Local.ServiceProxies.GetValue<ConversionServiceProxy>().Id, proxy.Parent.Id);
            }
            finally
            {
                // Other tests expect the installer's one application: deactivation removes every application and proxy.
                SPShell.Program.Main(new[] { "Disable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller" });
            }
        }
    }
}
