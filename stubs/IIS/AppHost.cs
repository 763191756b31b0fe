// Stand-in for IIS: the ASP.NET side. AppHost lives in an application's domain and runs each
// request through Mono's HttpRuntime with a worker request that buffers the response.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace IISHost
{
    [Serializable]
    public class Req
    {
        public string Verb, RawUrl, RemoteAddress;
        public int RemotePort, LocalPort;
        public string[][] Headers;
        public byte[] Body;
    }

    [Serializable]
    public class Resp
    {
        public int Status = 200;
        public string Description = "OK";
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    public class AppHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public Resp Process(Req req)
        {
            var wr = new Worker(req);
            HttpRuntime.ProcessRequest(wr);
            wr.Done.WaitOne();
            return wr.Resp;
        }
    }

    class Worker : HttpWorkerRequest
    {
        readonly Req req;
        readonly string path, query, filePath, pathInfo;
        readonly MemoryStream body = new MemoryStream();
        public readonly Resp Resp = new Resp();
        public readonly ManualResetEvent Done = new ManualResetEvent(false);
        EndOfSendNotification endOfSend;
        object endOfSendData;

        public Worker(Req req)
        {
            this.req = req;
            int q = req.RawUrl.IndexOf('?');
            path = Uri.UnescapeDataString(q < 0 ? req.RawUrl : req.RawUrl.Substring(0, q));
            query = q < 0 ? "" : req.RawUrl.Substring(q + 1);
            // The file path ends at the first segment below the application that names a file (has a dot
            // and is no folder); the rest is path info.
            filePath = path;
            pathInfo = "";
            string app = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
            for (int i = path.IndexOf('/', app.Length + 1); i > 0; i = path.IndexOf('/', i + 1))
            {
                string head = path.Substring(0, i);
                if (head.Substring(head.LastIndexOf('/')).Contains('.') && !Directory.Exists(MapPath(head)))
                {
                    filePath = head;
                    pathInfo = path.Substring(i);
                    break;
                }
            }
        }

        string Header(string name)
        {
            return req.Headers.Where(h => h[0].Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h[1]).FirstOrDefault();
        }

        public override string GetHttpVerbName() { return req.Verb; }
        /// <summary>
        /// Always HTTP/1.0, whatever version the client sent. IIS reports the request's own
        /// protocol version.
        /// </summary>
        public override string GetHttpVersion() { return "HTTP/1.0"; }
        public override string GetRawUrl() { return req.RawUrl; }
        public override string GetUriPath() { return path; }
        public override string GetQueryString() { return query; }
        public override byte[] GetQueryStringRawBytes() { return System.Text.Encoding.UTF8.GetBytes(query); }
        public override string GetFilePath() { return filePath; }
        public override string GetFilePathTranslated() { return MapPath(filePath); }
        public override string GetPathInfo() { return pathInfo; }
        public override string GetAppPath() { return HttpRuntime.AppDomainAppVirtualPath; }
        public override string GetAppPathTranslated() { return HttpRuntime.AppDomainAppPath; }
        public override string GetRemoteAddress() { return req.RemoteAddress; }
        public override int GetRemotePort() { return req.RemotePort; }
        public override string GetLocalAddress() { return "127.0.0.1"; }
        public override int GetLocalPort() { return req.LocalPort; }
        public override string GetServerName() { return (Header("Host") ?? "localhost").Split(':')[0]; }
        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }
        public override string GetUnknownRequestHeader(string name) { return Header(name); }
        public override string[][] GetUnknownRequestHeaders()
        {
            return req.Headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }
        public override byte[] GetPreloadedEntityBody() { return req.Body; }
        public override int GetPreloadedEntityBodyLength() { return req.Body.Length; }
        public override int GetTotalEntityBodyLength() { return req.Body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }
        public override bool IsClientConnected() { return true; }

        public override string MapPath(string virtualPath)
        {
            string app = HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/');
            if (!virtualPath.StartsWith(app, StringComparison.OrdinalIgnoreCase)) return null;
            return Path.Combine(HttpRuntime.AppDomainAppPath, virtualPath.Substring(app.Length).TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Resp.Status = statusCode;
            Resp.Description = statusDescription;
        }
        public override void SendKnownResponseHeader(int index, string value) { SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value); }
        public override void SendUnknownResponseHeader(string name, string value) { Resp.Headers.Add(new[] { name, value }); }
        public override void SendResponseFromMemory(byte[] data, int length) { body.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var f = File.OpenRead(filename)) Copy(f, offset, length);
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var f = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read)) Copy(f, offset, length);
        }

        void Copy(Stream f, long offset, long length)
        {
            f.Seek(offset, SeekOrigin.Begin);
            var buf = new byte[length < 0 ? f.Length - offset : length];
            body.Write(buf, 0, f.Read(buf, 0, buf.Length));
        }

        /// <summary>
        /// Does nothing, so output stays buffered and reaches the client only after EndOfRequest.
        /// IIS sends flushed output to the client at once.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }

        public override void SetEndOfSendNotification(EndOfSendNotification callback, object extraData)
        {
            endOfSend = callback;
            endOfSendData = extraData;
        }

        public override void EndOfRequest()
        {
            Resp.Body = body.ToArray();
            endOfSend?.Invoke(this, endOfSendData);
            Done.Set();
        }
    }
}
