// Stand-in for the Edge WebView2 control and its runtime (Microsoft.Web.WebView2), which machines
// without Windows lack. Only the members that MainForm.cs calls are here. Navigate serves the page's
// folder on 127.0.0.1 and opens it in Chromium; the page gets window.chrome.webview from a short
// script added to each HTML page: postMessage posts here, and the 'message' event is fed by
// long-polling what PostWebMessageAsJson queued.
// Settings: WEBVIEW2_STUB_PORT (the port, else a free one) and WEBVIEW2_STUB_BROWSER (the browser
// command, default chromium; set empty to start none and only print the address).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // Completes at once and never fails. Real WebView2 can fail here when its runtime is
            // missing.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Stop();
            base.Dispose(disposing);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal string UserDataFolder;

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            // browserExecutableFolder is ignored. Only the user data folder is kept, and it is
            // passed to the browser as --user-data-dir.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// These settings are stored but have no effect on the opened browser.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string text;

        internal CoreWebView2WebMessageReceivedEventArgs(string json, string text)
        {
            WebMessageAsJson = json;
            this.text = text;
        }

        public string WebMessageAsJson { get; private set; }

        public string TryGetWebMessageAsString()
        {
            if (text == null) throw new ArgumentException("The message posted is not a string.");
            return text;
        }
    }

    public class CoreWebView2
    {
        const string Bridge = "<script>(function(){var t=new EventTarget();" +
            "function poll(){fetch('/__webview/poll').then(function(r){return r.json();}).then(function(a){" +
            "a.forEach(function(d){t.dispatchEvent(new MessageEvent('message',{data:d}));});poll();}," +
            "function(){setTimeout(poll,1000);});}" +
            "window.chrome=window.chrome||{};window.chrome.webview={" +
            "postMessage:function(m){var s=typeof m==='string';fetch('/__webview/post'+(s?'?string':''),{method:'POST',body:s?m:JSON.stringify(m)});}," +
            "addEventListener:t.addEventListener.bind(t),removeEventListener:t.removeEventListener.bind(t)};poll();})();</script>";

        readonly Control owner;
        readonly string userDataFolder;
        readonly Queue<string> outbox = new Queue<string>();
        HttpListener listener;
        Process browser;
        string root;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            this.owner = owner;
            userDataFolder = environment != null ? environment.UserDataFolder : null;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri)
        {
            // Only a local file URI works here. Its folder is served over HTTP and the page opens
            // in a separate browser window, unlike WebView2, which navigates inside the control to
            // any URI.
            string file = new Uri(uri).LocalPath;
            root = Path.GetDirectoryName(file);
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("WEBVIEW2_STUB_PORT"), out port))
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
            string address = "http://127.0.0.1:" + port + "/" + Uri.EscapeDataString(Path.GetFileName(file));
            Console.WriteLine("WebView2 stand-in: " + address);

            string command = Environment.GetEnvironmentVariable("WEBVIEW2_STUB_BROWSER") ?? "chromium";
            if (command.Trim().Length == 0) return;
            string[] parts = command.Trim().Split(new[] { ' ' }, 2);
            string args = (parts.Length > 1 ? parts[1] + " " : "") + "--app=" + address +
                " --no-first-run --no-default-browser-check --disable-background-networking --disable-component-update --disable-sync";
            if (userDataFolder != null) args += " --user-data-dir=\"" + userDataFolder + "\"";
            if (Environment.UserName == "root") args += " --no-sandbox";
            browser = Process.Start(new ProcessStartInfo(parts[0], args) { UseShellExecute = false });
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (outbox)
            {
                outbox.Enqueue(webMessageAsJson);
                Monitor.PulseAll(outbox);
            }
        }

        internal void Stop()
        {
            try { if (listener != null) listener.Close(); } catch { }
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch { }
        }

        void Listen()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch { return; }
                ThreadPool.QueueUserWorkItem(Serve, ctx);
            }
        }

        void Serve(object state)
        {
            var ctx = (HttpListenerContext)state;
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path == "/__webview/post") Received(ctx);
                else if (path == "/__webview/poll") Reply(ctx, "application/json", Encoding.UTF8.GetBytes("[" + string.Join(",", Take()) + "]"));
                else ServeFile(ctx, Uri.UnescapeDataString(path.TrimStart('/')));
            }
            catch { }
            try { ctx.Response.Close(); } catch { }
        }

        void Received(HttpListenerContext ctx)
        {
            string body;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            bool isString = ctx.Request.Url.Query == "?string";
            var e = new CoreWebView2WebMessageReceivedEventArgs(isString ? Json.Q(body) : body, isString ? body : null);
            // WebView2 raises its events on the UI thread.
            owner.BeginInvoke(new Action(() =>
            {
                var handler = WebMessageReceived;
                if (handler != null) handler(this, e);
            }));
            ctx.Response.StatusCode = 204;
        }

        string[] Take()
        {
            lock (outbox)
            {
                if (outbox.Count == 0) Monitor.Wait(outbox, 25000);
                string[] all = outbox.ToArray();
                outbox.Clear();
                return all;
            }
        }

        void ServeFile(HttpListenerContext ctx, string rel)
        {
            string full = Path.GetFullPath(Path.Combine(root, rel));
            if (!full.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(full))
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(full);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            if (ext == ".html" || ext == ".htm")
            {
                string html = Encoding.UTF8.GetString(data);
                int head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                html = head >= 0 ? html.Insert(head + 6, Bridge) : Bridge + html;
                Reply(ctx, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));
            }
            else Reply(ctx, ext == ".js" ? "text/javascript" : ext == ".css" ? "text/css" : ext == ".png" ? "image/png" : "application/octet-stream", data);
        }

        static void Reply(HttpListenerContext ctx, string type, byte[] data)
        {
            ctx.Response.ContentType = type;
            ctx.Response.AddHeader("Cache-Control", "no-store");
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
        }
    }
}
