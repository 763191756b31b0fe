// Stand-in for IIS: serves ASP.NET applications (Mono's System.Web) from physical folders at virtual
// paths, and WCF .svc services, on a loopback port; logs each request line to stdout.
// mono IISHost.exe --port 8080 --app /vpath=folder ... --svc /vpath/X.svc=folder/X.svc ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web.Hosting;

namespace IISHost
{
    static class Program
    {
        class App { public string VPath, Dir; public AppHost Host; }

        static readonly List<App> apps = new List<App>();
        static readonly List<System.ServiceModel.ServiceHostBase> services = new List<System.ServiceModel.ServiceHostBase>();

        static void Main(string[] args)
        {
            int port = 8080;
            var svcs = new List<string[]>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                string[] kv = args[i + 1].Split(new[] { '=' }, 2);
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--app": apps.Add(new App { VPath = "/" + kv[0].Trim('/'), Dir = Path.GetFullPath(kv[1]) }); break;
                    case "--svc": svcs.Add(new[] { "/" + kv[0].Trim('/'), Path.GetFullPath(kv[1]) }); break;
                    default: throw new ArgumentException("unknown option " + args[i]);
                }
            }
            string exe = typeof(Program).Assembly.Location, bin = Path.GetDirectoryName(exe);
            if (Environment.GetEnvironmentVariable("SHAREPOINT_HIVE") == null)
                Environment.SetEnvironmentVariable("SHAREPOINT_HIVE", Path.GetDirectoryName(bin));
            foreach (var app in apps)
            {
                // Mono's ASP.NET loads an application's assemblies (and this host) from <app>/bin.
                // Read and written whole: Mono's File.Copy can stall here on a file this process maps.
                string appBin = Directory.CreateDirectory(Path.Combine(app.Dir, "bin")).FullName;
                foreach (string f in Directory.GetFiles(bin, "*.dll").Concat(new[] { exe }))
                {
                    string to = Path.Combine(appBin, Path.GetFileName(f));
                    if (!File.Exists(to) || File.GetLastWriteTimeUtc(to) < File.GetLastWriteTimeUtc(f)) File.WriteAllBytes(to, File.ReadAllBytes(f));
                }
                Start(app);
            }
            apps.Sort((a, b) => b.VPath.Length - a.VPath.Length);
            foreach (string[] svc in svcs)
                try { services.Add(SvcHost.Open(svc[1], new Uri("http://localhost:" + port + svc[0]))); }
                catch (Exception e) { Console.WriteLine("IISHost can't serve " + svc[1] + ": " + e); }
            if (apps.Count == 0)
            {
                Thread.Sleep(Timeout.Infinite);
            }
            var listener = new HttpListener();
            // Only requests to these loopback names are taken. An IIS site with its usual binding
            // answers on every address of the machine.
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("IISHost listening on http://localhost:" + port + "/");
            while (true)
            {
                var ctx = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
            }
        }

        static void Start(App app)
        {
            app.Host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), app.VPath, app.Dir);
        }

        static void Serve(HttpListenerContext ctx)
        {
            var q = ctx.Request;
            var res = ctx.Response;
            string path = q.Url.AbsolutePath;
            var app = apps.FirstOrDefault(a => a.VPath == "/" || path.Equals(a.VPath, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(a.VPath + "/", StringComparison.OrdinalIgnoreCase));
            try
            {
                if (app == null) { res.StatusCode = 404; return; }
                var body = new MemoryStream();
                q.InputStream.CopyTo(body);
                var req = new Req
                {
                    // URLs are case-insensitive, as under IIS: the application's part takes the case ASP.NET knows.
                    Verb = q.HttpMethod, RawUrl = app.VPath.TrimEnd('/') + q.RawUrl.Substring(app.VPath.TrimEnd('/').Length), Body = body.ToArray(),
                    Headers = q.Headers.AllKeys.Select(k => new[] { k, q.Headers[k] }).ToArray(),
                    RemoteAddress = q.RemoteEndPoint.Address.ToString(), RemotePort = q.RemoteEndPoint.Port, LocalPort = q.LocalEndPoint.Port,
                };
                Resp resp;
                var host = app.Host;
                try { resp = host.Process(req); }
                catch (AppDomainUnloadedException) // ASP.NET ended the domain (web.config or bin changed): start anew.
                {
                    lock (app) if (app.Host == host) Start(app);
                    resp = app.Host.Process(req);
                }
                res.StatusCode = resp.Status;
                res.StatusDescription = resp.Description;
                foreach (string[] h in resp.Headers)
                    switch (h[0].ToLowerInvariant())
                    {
                        // The application's Content-Length, Transfer-Encoding and connection
                        // headers are dropped, and the length is set from the fully buffered body.
                        // So, unlike IIS, a response is never streamed in chunks.
                        case "content-length": case "transfer-encoding": case "connection": case "keep-alive": break;
                        case "content-type": res.ContentType = h[1]; break;
                        default: res.Headers.Add(h[0], h[1]); break;
                    }
                res.ContentLength64 = resp.Body.Length;
                res.OutputStream.Write(resp.Body, 0, resp.Body.Length);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                try { res.StatusCode = 500; } catch (InvalidOperationException) { }
            }
            finally
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1} {2} {3}", DateTime.Now, q.HttpMethod, q.RawUrl, res.StatusCode);
                res.Close();
            }
        }
    }
}
