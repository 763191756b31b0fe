using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace Evviria.Tests.Admin
{
    /// <summary>A page as the browser got it: status, redirect path, HTML and the form fields it would post back.</summary>
    public sealed class AdminPage
    {
        public int Status;
        public string Location;
        public string Html;
        public Dictionary<string, string> Fields = new Dictionary<string, string>();
    }

    /// <summary>
    /// Central Administration (with the reader's layouts folder) served by the IIS stand-in in a
    /// child process on a free loopback port, over this test run's farm; pages are opened and
    /// their forms posted back as a browser does.
    /// </summary>
    public sealed class AdminSite : IDisposable
    {
        private readonly Process _host;
        private readonly Uri _root;

        public AdminSite()
        {
            TestFarm.Use();
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            _root = new Uri("http://localhost:" + port + "/");
            string hive = SPUtility.GetGenericSetupPath(string.Empty);
            ProcessStartInfo start = new ProcessStartInfo("mono", string.Format("\"{0}\" --port {1} --app \"/_admin={2}\" --app \"/_layouts/Evviria.WebReader.Sharepoint={3}\"",
                Path.Combine(hive, "BIN", "IISHost.exe"), port, Path.Combine(hive, "TEMPLATE", "ADMIN"), Path.Combine(hive, "TEMPLATE", "Layouts", "Evviria.WebReader.Sharepoint")));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["SHAREPOINT_FARM"] = TestFarm.Folder;
            start.EnvironmentVariables["SHAREPOINT_CA_URL"] = _root.ToString();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            ManualResetEvent listening = new ManualResetEvent(false);
            _host = Process.Start(start);
            _host.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.StartsWith("IISHost listening")) listening.Set(); };
            _host.BeginOutputReadLine();
            if (!listening.WaitOne(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                throw new TimeoutException("IISHost did not start.");
            }
        }

        public AdminPage Get(string path)
        {
            return Send(path, null);
        }

        /// <summary>Posts the page's form back with these name/value pairs changed (null unchecks/removes), clicking the button.</summary>
        public AdminPage Post(string path, string button, params string[] changes)
        {
            Dictionary<string, string> fields = Get(path).Fields;
            for (int i = 0; i < changes.Length; i += 2)
            {
                if (changes[i + 1] == null) fields.Remove(changes[i]);
                else fields[changes[i]] = changes[i + 1];
            }
            fields[button] = "OK";
            return Send(path, string.Join("&", fields.Select(f => HttpUtility.UrlEncode(f.Key) + "=" + HttpUtility.UrlEncode(f.Value))));
        }

        private AdminPage Send(string path, string form)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(_root, path));
            request.AllowAutoRedirect = false;
            request.Timeout = 120000;
            if (form != null)
            {
                byte[] body = Encoding.UTF8.GetBytes(form);
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse response;
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                AdminPage page = new AdminPage { Status = (int)response.StatusCode, Html = reader.ReadToEnd() };
                string location = response.Headers["Location"];
                page.Location = location == null ? null : new Uri(_root, location).AbsolutePath;
                // What a browser posts: text and hidden inputs, checked boxes, each list's selection.
                foreach (Match tag in Regex.Matches(page.Html, "<input [^>]*>|<select [^>]*>.*?</select>", RegexOptions.Singleline))
                {
                    string name = Attribute(tag.Value, "name"), type = Attribute(tag.Value, "type");
                    Match option = Regex.Match(tag.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                    if (tag.Value.StartsWith("<select"))
                        page.Fields[name] = option.Success ? HttpUtility.HtmlDecode(option.Groups[1].Value) : Attribute(tag.Value, "value") ?? "";
                    else if (type != "submit" && !tag.Value.Contains("disabled=") && (type == "text" || type == "hidden" || tag.Value.Contains("checked=\"checked\"")))
                        page.Fields[name] = Attribute(tag.Value, "value") ?? (type == "checkbox" ? "on" : "");
                }
                return page;
            }
        }

        private static string Attribute(string tag, string name)
        {
            Match m = Regex.Match(tag, "\\s" + name + "=\"([^\"]*)\"");
            return m.Success ? HttpUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public void Dispose()
        {
            if (!_host.HasExited) _host.Kill();
            // Waits for the output reader too: disposed before it ends, Mono's reader goes on reading
            // the pipe's descriptor number, which the next file opened in this process reuses.
            _host.WaitForExit();
            _host.Dispose();
        }
    }
}
