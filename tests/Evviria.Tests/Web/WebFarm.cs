using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using System.Web.SessionState;
using Evviria.WebReader.Common.Intergration;
using Evviria.WebReader.Common.Utils;
using Evviria.WebReader.Conversion.Framework.Remoting;
using Evviria.WebReader.Intergration.Sharepoint.Helper;
using Evviria.WebReader.Intergration.Sharepoint.Server;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using WebAppCacheTimerJob;

namespace Evviria.Tests.Web
{
    /// <summary>One answered request: status, content type, headers and body bytes.</summary>
    public class WebAnswer
    {
        public int Status;
        public string ContentType;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];

        public string Text
        {
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    /// <summary>
    /// The worker request ASP.NET hands a request to: a GET or form POST to the content web
    /// application's layouts folder, the answer captured in memory.
    /// </summary>
    public class LayoutsRequest : SimpleWorkerRequest
    {
        private readonly string _query;
        private readonly byte[] _form;
        private readonly Dictionary<string, string> _headers;
        private readonly MemoryStream _body = new MemoryStream();
        public readonly WebAnswer Answer = new WebAnswer();

        public LayoutsRequest(string page, string query, string form, Dictionary<string, string> headers)
            : base("/", WebFarm.AppPath, "_layouts/Evviria.WebReader.Sharepoint/" + page, query, TextWriter.Null)
        {
            _query = query;
            _form = form == null ? null : Encoding.UTF8.GetBytes(form);
            _headers = headers ?? new Dictionary<string, string>();
            if (_form != null)
            {
                _headers["Content-Type"] = "application/x-www-form-urlencoded";
                _headers["Content-Length"] = _form.Length.ToString();
            }
        }

        public override string GetServerName() { return "localhost"; }
        public override int GetLocalPort() { return 8080; }
        public override string GetHttpVerbName() { return _form == null ? "GET" : "POST"; }
        public override string GetQueryString() { return _query; }
        public override string MapPath(string virtualPath) { return Path.Combine(WebFarm.AppPath, virtualPath.TrimStart('/')); }
        public override byte[] GetPreloadedEntityBody() { return _form; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }

        public override string GetKnownRequestHeader(int index)
        {
            string value;
            return _headers.TryGetValue(GetKnownRequestHeaderName(index), out value) ? value : null;
        }

        public override string[][] GetUnknownRequestHeaders()
        {
            return _headers.Where(h => GetKnownRequestHeaderIndex(h.Key) < 0).Select(h => new[] { h.Key, h.Value }).ToArray();
        }

        public override void SendStatus(int statusCode, string statusDescription) { Answer.Status = statusCode; }
        public override void SendKnownResponseHeader(int index, string value) { Answer.Headers[GetKnownResponseHeaderName(index)] = value; }
        public override void SendUnknownResponseHeader(string name, string value) { Answer.Headers[name] = value; }
        public override void SendResponseFromMemory(byte[] data, int length) { _body.Write(data, 0, length); }

        public override void FlushResponse(bool finalFlush)
        {
            Answer.Body = _body.ToArray();
        }
    }

    /// <summary>
    /// The farm a reader request runs in: the task database settings, the conversion service
    /// (installer feature enabled, service hosted on a free loopback port as the IIS stand-in
    /// hosts it), the cache site and PDFs in the root site's "Shared Documents" library. Requests run through the
    /// handler classes as ASP.NET runs an IHttpAsyncHandler, one session per WebFarm.
    /// </summary>
    public sealed class WebFarm : IDisposable
    {
        private readonly ServiceHostBase _host;
        private readonly string _servicesUrl;
        private readonly bool _activated;
        private readonly HttpSessionStateContainer _session = new HttpSessionStateContainer(Guid.NewGuid().ToString("N"),
            new SessionStateItemCollection(), new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false);

        /// <summary>The web application's folder; the test domain is its application domain, as ASP.NET's hosting sets it up.</summary>
        public static readonly string AppPath = Directory.CreateDirectory(Path.Combine(TestFarm.Folder, "wwwroot")).FullName + "/";

        public WebFarm()
        {
            TestFarm.Use();
            AppDomain.CurrentDomain.SetData(".appPath", AppPath);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _servicesUrl = Environment.GetEnvironmentVariable("SHAREPOINT_SERVICES_URL");
            Environment.SetEnvironmentVariable("SHAREPOINT_SERVICES_URL", "http://localhost:" + port + "/");
            SharepointHelper.UpdateDatabseSettings("127.0.0.1", "EvviriaWebReader", "evviria", "evviria", true);
            // The reader settings of the web application at their defaults, and the adapters built
            // (again, should other tests have built them) as ReaderApp builds them, with these settings.
            SPWebApplication app = WebApplication;
            foreach (string key in app.Properties.Keys.Cast<string>().Where(k => k.StartsWith("Evviria_")).ToList())
            {
                app.Properties.Remove(key);
            }
            app.Update();
            typeof(ReaderAppContext).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            ReaderAppContext.InitContext(new[] { SPUtility.GetGenericSetupPath("TEMPLATE\\Layouts\\Evviria.WebReader.Sharepoint\\Config\\adapters.xml") });
            // Activated (again, so that the application's address is this port's); deactivated when
            // done if it was not active before, as other tests expect to find it.
            _activated = ServiceApplication == null;
            SPShell.Program.Main(new[] { "Enable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller", "-Force" });
            ServiceApplication.SetSettingValue("Evviria_PDF_DOC_SAVE_PATH", Path.Combine(TestFarm.Folder, "web-conversion-cache"), true);
            // The web application's cache site, made by the feature's cache create job as Start-SPTimerJob runs it.
            SPShell.Program.Main(new[] { "Start-SPTimerJob", "-Identity", WebAppCacheMangaer.GetCreateJobName() });

            Uri address = new Uri("http://localhost:" + port + "/EvviriaWebReaderService/EvviriaWebReaderService.svc");
            _host = new ConversionServiceHostFactory().CreateServiceHost(typeof(ConversionServiceApplication).FullName, new[] { address });
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue };
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            System.ServiceModel.Configuration.ServiceKnownTypes.AddTo(((ServiceHost)_host).AddServiceEndpoint(typeof(IConversionService), binding, "").Contract);
            // Opened on a thread of its own, as the IIS stand-in's host is: Mono's Open leaves an
            // ambient transaction on the opening thread, which would hold the task database reads
            // of later requests on that thread to one snapshot.
            Exception failure = null;
            Thread open = new Thread(() =>
            {
                try { _host.Open(); }
                catch (Exception e) { failure = e; }
            });
            open.Start();
            open.Join();
            if (failure != null)
            {
                throw failure;
            }
        }

        private static ConversionServiceApplication ServiceApplication
        {
            get
            {
                ConversionService service = SPFarm.Local.Services.GetValue<ConversionService>();
                return service == null ? null : service.Applications.GetValue<ConversionServiceApplication>();
            }
        }

        public static SPWebApplication WebApplication
        {
            get { return SPWebApplication.Lookup(new Uri("http://localhost:8080/")); }
        }

        /// <summary>Puts the PDF into Shared Documents with these rights per login ("*" = everyone else); gives its reader fileid.</summary>
        public static string AddPdf(string name, byte[] pdf, params object[] loginRights)
        {
            using (SPSite site = WebApplication.Sites["/"])
            {
                SPWeb web = site.RootWeb;
                SPFile file = web.GetFolder("Shared Documents").Files.Add(name, pdf, true);
                for (int i = 0; i < loginRights.Length; i += 2)
                {
                    file.Item.SetPermissions((string)loginRights[i], (SPBasePermissions)loginRights[i + 1]);
                }
                return EvviriaHttpUtils.EncryptQueryString("webid=" + web.ID + "&docid=" + file.UniqueId + "&siteid=" + site.ID + "&v=");
            }
        }

        /// <summary>
        /// Runs one request through the handler as ASP.NET does: an async handler's
        /// BeginProcessRequest, then EndProcessRequest; a page's ProcessRequest.
        /// </summary>
        public WebAnswer Run(IHttpHandler handler, string user, string page, string query, string form = null, Dictionary<string, string> headers = null)
        {
            LayoutsRequest request = new LayoutsRequest(page, query, form, headers);
            HttpContext context = new HttpContext(request);
            context.User = new GenericPrincipal(new GenericIdentity(user), new string[0]);
            SessionStateUtility.AddHttpSessionStateToContext(context, _session);
            HttpContext.Current = context;
            try
            {
                IHttpAsyncHandler async = handler as IHttpAsyncHandler;
                if (async == null)
                {
                    handler.ProcessRequest(context);
                }
                else
                {
                    // The completion callback ends the request, or the caller does when Begin
                    // reports a synchronous completion.
                    IAsyncResult result = async.BeginProcessRequest(context, ar =>
                    {
                        if (!ar.CompletedSynchronously) async.EndProcessRequest(ar);
                    }, handler);
                    if (result != null && result.CompletedSynchronously)
                    {
                        async.EndProcessRequest(result);
                    }
                }
                request.Answer.ContentType = context.Response.ContentType;
                context.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            request.Answer.Status = context.Response.StatusCode;
            return request.Answer;
        }

        public void Dispose()
        {
            _host.Abort();
            if (_activated)
            {
                SPShell.Program.Main(new[] { "Disable-SPFeature", "-Identity", "EvviriaWebReaderServiceInstaller" });
            }
            Environment.SetEnvironmentVariable("SHAREPOINT_SERVICES_URL", _servicesUrl);
        }
    }
}
