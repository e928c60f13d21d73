/*
 * Hosts a borderless window whose whole surface is a WebView2 page, and acts as that page's
 * backend for installing, launching and managing Minecraft servers. The page posts JSON commands.
 * Window controls run at once on the UI thread, and HandleCommand dispatches everything else on a
 * thread-pool thread. Results go back as JSON events through SendRaw, each tagged with the request
 * id so concurrent requests stay apart; server console events use the fixed id "srv". Installs
 * fetch a pack archive and its listed files with mirror fallback, resume and SHA-1 checks, unpack
 * overrides, write config and then set up the loader. The cancel flag, the running server process
 * and the Java search cache are shared across these threads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Globalization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;
using System.Linq;

// 主窗口：无边框，WebView2 承载页面。
// 网络与文件系统操作放在后台线程，通过 WebMessage 事件推回页面，
// 所有由页面触发的请求都带 id，避免并发时事件串台。
class MainForm : Form
{
    /// <summary>
    /// Sent as the User-Agent on every request built here, both file downloads and account server
    /// calls.
    /// </summary>
    const string UA = "TALMEVIO-OneClick-Server/0.3 (Windows; +https://modrinth.com)";
    WebView2 web;
    /// <summary>
    /// Drag state: StartDrag records the cursor and window positions in cursorStart and formStart,
    /// and DragTick moves the window by the cursor's offset from cursorStart.
    /// </summary>
    bool dragging;
    Point cursorStart;
    Point formStart;
    System.Windows.Forms.Timer dragTimer;
    string baseDir;
    /// <summary>
    /// Set by a "cancel" command on one worker thread and read by install loops on another, so it
    /// is volatile. It only takes effect while cancelId is non-empty; see IsCancelled.
    /// </summary>
    volatile bool cancelRequested;
    /// <summary>
    /// Id of the install or Java download in progress. DoInstall and DoJavaInstall set it at the
    /// start and reset it to empty in their finally blocks.
    /// </summary>
    string cancelId = "";
    /// <summary>
    /// The running server process, or null. DoLaunch refuses to start a second one while this one
    /// has not exited, and stop, stdin and closing all act on it.
    /// </summary>
    Process server;
    /// <summary>
    /// Serialises SendRaw calls coming from the many worker threads that post events.
    /// </summary>
    readonly object sendLock = new object();
    /// <summary>
    /// Time of the last progress event sent. It is shared by every operation, and EvtProgress uses
    /// it to throttle.
    /// </summary>
    DateTime lastProgress = DateTime.MinValue;
    /// <summary>
    /// Set once the form starts closing. SendRaw then drops every event, and IsCancelled reports
    /// true so running downloads stop.
    /// </summary>
    volatile bool closing;
    /// <summary>
    /// Java lookup cache shared by all instances: the chosen java.exe path and its version text.
    /// FindJava fills it, and DoJavaInstall empties the path after unpacking a new runtime.
    /// </summary>
    static string javaCachePath = "";
    static string javaCacheVersion = "";
    /// <summary>
    /// Every java.exe found, as {path, version} pairs sorted by major version, highest first. It
    /// stays null until JavaCandidates first scans, and is reset to null to force a rescan.
    /// </summary>
    static List<string[]> javaCandidates;

    // 无边框窗口拖拽

    [DllImport("user32.dll")] static extern bool GetCursorPos(out Point p);

    /// <summary>
    /// The high bit of the returned value is set while the key is held down. DragTick uses this to
    /// end a drag once the button is released.
    /// </summary>
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int v);

    // 原生边框缩放：客户区四角和四边
    const int WM_NCHITTEST = 0x0084;

    /// <summary>
    /// Returns 0 on success; ApplyRound uses that to decide whether the region fallback is needed.
    /// </summary>
    [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    /// <summary>
    /// The returned region handle is freed with DeleteObject right after Region.FromHrgn has built
    /// a Region from it.
    /// </summary>
    [DllImport("gdi32.dll")] static extern IntPtr CreateRoundRectRgn(int l, int t, int r, int b, int w, int h);

    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// Builds the form and the WebView2 control, but defers WebView2 setup to Load, when the window
    /// handle exists. MinimumSize keeps the page from being squeezed below 1080×680.
    /// </summary>
    public MainForm()
    {
        Text = "TALMEVIO 一键开服";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1360, 860);
        MinimumSize = new Size(1080, 680);
        BackColor = Color.FromArgb(244, 236, 221);
        DoubleBuffered = true;
        KeyPreview = true;
        baseDir = AppDomain.CurrentDomain.BaseDirectory;

        web = new WebView2();
        web.Dock = DockStyle.Fill;
        web.BackColor = Color.FromArgb(244, 236, 221);
        Controls.Add(web);

        // The drag timer polls the cursor every 15 ms. It only runs between StartDrag and
        // StopDrag.
        dragTimer = new System.Windows.Forms.Timer();
        dragTimer.Interval = 15;
        dragTimer.Tick += DragTick;

        Load += (s, e) => { Init(); };
        // Rounding is reapplied after each resize in the normal state because the fallback region
        // is sized to the current Width and Height. Maximized and minimized states are left alone.
        Resize += (s, e) => { if (WindowState == FormWindowState.Normal) ApplyRound(); };
        FormClosing += OnClosing;
    }

    /// <summary>
    /// Creates the WebView2 environment with its user data folder under the app directory, so
    /// browser profile data and account.json share the userdata folder. The message handler is
    /// attached before navigating so no early message from the page is missed. Any failure shows a
    /// message box pointing at the WebView2 runtime, then closes the form.
    /// </summary>
    async void Init()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(baseDir, "userdata"));
            await web.EnsureCoreWebView2Async(env);
            web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            web.CoreWebView2.Settings.AreDevToolsEnabled = false;
            web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            web.CoreWebView2.Settings.IsZoomControlEnabled = false;
            web.CoreWebView2.WebMessageReceived += OnMessage;
            // The page is loaded as a file URI built from the app directory, so app.html has to
            // sit next to the executable.
            web.CoreWebView2.Navigate(new Uri(Path.Combine(baseDir, "app.html")).AbsoluteUri);
        }
        catch (Exception e)
        {
            MessageBox.Show("无法初始化界面组件：" + e.Message + "\r\n\r\n请确认已安装 Microsoft Edge WebView2 运行时。", "TALMEVIO 一键开服");
            Close();
        }
    }

    /// <summary>
    /// Runs on the UI thread for every message from the page. Text starting with "{" is a JSON
    /// command; any other text is taken as a bare window command such as "min". A message posted as
    /// a JSON value rather than a string makes TryGetWebMessageAsString throw, so the raw JSON text
    /// is used instead.
    /// </summary>
    void OnMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string msg;
        try { msg = e.TryGetWebMessageAsString(); } catch { msg = e.WebMessageAsJson; }
        if (msg == null) return;
        msg = msg.Trim();
        if (msg.StartsWith("{"))
        {
            // 窗口控制必须在 UI 线程立即执行；后台队列会导致最小化/最大化/关闭/拖拽明显延迟。
            string quick = "";
            // Only cmd is read here. A parse failure leaves quick empty, so the message falls
            // through to the background queue, where HandleCommand parses it again and reports the
            // exception.
            try { quick = Json.S(Json.ParseObject(msg), "cmd"); } catch { }
            if (quick == "min" || quick == "max" || quick == "close" || quick == "drag" || quick == "dragend")
            {
                ApplyWindow(quick);
                return;
            }
            // All other commands run on a thread-pool thread so downloads and process waits never
            // block the UI. An escaping exception is reported with an empty id and the code
            // "exception".
            ThreadPool.QueueUserWorkItem(st =>
            {
                try { HandleCommand((string)st); }
                catch (Exception x) { SendError("", x.Message, "exception"); }
            }, msg);
        }
        else
        {
            ApplyWindow(msg);
        }
    }

    /// <summary>
    /// Must run on the UI thread because it changes WindowState and Location. Before maximizing it
    /// sets MaximizedBounds to the working area of the screen holding the window, so the borderless
    /// form stops at the taskbar. "max" toggles back to normal when the window is already
    /// maximized.
    /// </summary>
    void ApplyWindow(string c)
    {
        if (c == "min") WindowState = FormWindowState.Minimized;
        else if (c == "max")
        {
            if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
            else { MaximizedBounds = Screen.FromHandle(Handle).WorkingArea; WindowState = FormWindowState.Maximized; }
        }
        else if (c == "close") Close();
        else if (c == "drag") StartDrag();
        else if (c == "dragend") StopDrag();
    }

    /// <summary>
    /// Dispatches on cmd and echoes id in every reply so the page can match events to its request.
    /// An unmatched cmd gets an "unknown" error. "cancel" only sets the flag, and the running
    /// install notices it at its next check. stop and stdin send no reply of their own; their
    /// effects show up as "srv" console events.
    /// </summary>
    void HandleCommand(string json)
    {
        var msg = Json.ParseObject(json);
        string id = Json.S(msg, "id");
        string cmd = Json.S(msg, "cmd");
        if (cmd == "http") DoHttp(id, msg);
        else if (cmd == "install") DoInstall(id, msg);
        else if (cmd == "launch") DoLaunch(id, msg);
        else if (cmd == "stop") DoStopServer();
        else if (cmd == "stdin") DoStdin(Json.S(msg, "text"));
        else if (cmd == "cancel") cancelRequested = true;
        else if (cmd == "sys") DoSys(id);
        else if (cmd == "ip") DoIp(id);
        else if (cmd == "java.list") DoJavaList(id, false);
        else if (cmd == "java.install") DoJavaInstall(id);
        else if (cmd == "openDir") DoOpenDir(id, Json.S(msg, "path"));
        else if (cmd == "cleanCache") DoCleanCache(id);
        else if (cmd == "usage") DoUsage(id);
        else if (cmd == "backup") DoBackup(id, msg);
        else if (cmd == "pick") DoPick(id);
        else if (cmd == "pickImage") DoPickImage(id);
        else if (cmd == "openUrl") DoOpenUrl(id, Json.S(msg, "url"));
        else if (cmd == "account.load") DoAccountLoad(id);
        else if (cmd == "account.save") DoAccountSave(id, msg);
        else if (cmd == "account.clear") DoAccountClear(id);
        else if (cmd == "account.login") DoAccountLogin(id, msg, false);
        else if (cmd == "account.register") DoAccountLogin(id, msg, true);
        else if (cmd == "account.update") DoAccountUpdate(id, msg);
        else if (cmd == "account.push") DoAccountPush(id, msg);
        else if (cmd == "account.pull") DoAccountPull(id, msg);
        else if (cmd == "app.update") DoAppUpdate(id, msg);
        else if (cmd == "paths") SendRaw("{\"id\":" + Json.Q(id) + ",\"ev\":\"paths\",\"base\":" + Json.Q(baseDir) + "}");
        else SendError(id, "未知命令：" + cmd, "unknown");
    }

    // ---------------------------------------------------------------- 事件推送

    void SendRaw(string json)
    {
        // Posts one JSON event to the page from any thread. A call made off the UI thread is
        // re-queued with BeginInvoke and re-enters this method on the UI thread. BeginInvoke does
        // not wait, so that second call runs after this thread has released the lock. Events are
        // dropped once closing is set or before WebView2 is ready, and errors from posting are
        // swallowed so a failed send never breaks the caller.
        if (closing) return;
        lock (sendLock)
        {
            try
            {
                if (InvokeRequired)
                {
                    if (IsHandleCreated) BeginInvoke(new Action(() => { SendRaw(json); }));
                }
                else if (web != null && web.CoreWebView2 != null)
                {
                    web.CoreWebView2.PostWebMessageAsJson(json);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Builds the common opening of every event, {"id":…,"ev":…. It is left unclosed so callers
    /// append their own fields and the closing brace.
    /// </summary>
    static string Head(string id, string ev) { return "{\"id\":" + Json.Q(id) + ",\"ev\":" + Json.Q(ev); }

    void EvtStage(string id, string stage, string text)
    {
        SendRaw(Head(id, "stage") + ",\"stage\":" + Json.Q(stage) + ",\"msg\":" + Json.Q(text) + "}");
    }

    /// <summary>
    /// Sends at most one progress event per 110 ms across all operations, because lastProgress is
    /// shared. force bypasses the limit and is used for final or one-off values, so the page always
    /// sees the end state. For example, of two unforced calls 50 ms apart, only the first is sent.
    /// </summary>
    void EvtProgress(string id, string stage, long got, long total, bool force)
    {
        var now = DateTime.UtcNow;
        if (!force && (now - lastProgress).TotalMilliseconds < 110) return;
        lastProgress = now;
        SendRaw(Head(id, "progress") + ",\"stage\":" + Json.Q(stage) + ",\"got\":" + got + ",\"total\":" + total + "}");
    }

    /// <summary>
    /// Lines longer than 2000 characters are cut to their first 2000 before sending, and null lines
    /// are ignored.
    /// </summary>
    void EvtLog(string id, string line)
    {
        if (line == null) return;
        if (line.Length > 2000) line = line.Substring(0, 2000);
        SendRaw(Head(id, "log") + ",\"line\":" + Json.Q(line) + "}");
    }

    void EvtDone(string id, string dir)
    {
        SendRaw(Head(id, "done") + ",\"dir\":" + Json.Q(dir) + "}");
    }

    void SendError(string id, string text, string code)
    {
        SendRaw(Head(id, "error") + ",\"msg\":" + Json.Q(text) + ",\"code\":" + Json.Q(code) + "}");
    }

    // ---------------------------------------------------------------- 网络

    static string[] Mirrors(string url)
    {
        // 返回一组可用地址：官方在前，国内镜像兜底。
        var list = new List<string>();
        // Builds the ordered list of URLs to try for one resource. The given URL comes first, then
        // a mirror rewrite chosen by its prefix, then the SERVER_MIRROR variant. An empty or null
        // URL gives an empty array, which makes DownloadFile fail with its no-address message. For
        // CDN URLs only the host is swapped, so a path such as /data/x/file.jar is reused
        // unchanged under the mirror host.
        if (string.IsNullOrEmpty(url)) return list.ToArray();
        list.Add(url);
        if (url.StartsWith("https://api.modrinth.com/"))
            list.Add("https://mod.mcimirror.top/modrinth" + url.Substring("https://api.modrinth.com".Length));
        if (url.StartsWith("https://cdn.modrinth.com/"))
            list.Add("https://mod.mcimirror.top" + url.Substring("https://cdn.modrinth.com".Length));
        // For the Mojang metadata hosts, everything after the first ".com" is kept as the path
        // under the mirror host.
        if (url.StartsWith("https://piston-meta.mojang.com/") || url.StartsWith("https://launchermeta.mojang.com/"))
            list.Add("https://bmclapi2.bangbang93.com" + url.Substring(url.IndexOf(".com") + 4));
        // SERVER_MIRROR=BASE：最后再试 BASE/HOST/PATH
        string mirror = Environment.GetEnvironmentVariable("SERVER_MIRROR");
        // SERVER_MIRROR applies only to https URLs. Trailing slashes on the variable are dropped
        // and the scheme is cut from the URL, so the original host becomes the first path segment
        // under the mirror base.
        if (!string.IsNullOrEmpty(mirror) && url.StartsWith("https://"))
            list.Add(mirror.TrimEnd('/') + "/" + url.Substring("https://".Length));
        return list.ToArray();
    }

    /// <summary>
    /// Fetches a text resource, trying each URL from Mirrors in turn and returning the first body
    /// read. HttpWebRequest throws on non-success status codes, so a 404 from the first host also
    /// moves on to the next one. When every attempt fails, the thrown exception carries only the
    /// last failure's message.
    /// </summary>
    string HttpText(string url, out int status)
    {
        Exception last = null;
        foreach (var m in Mirrors(url))
        {
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(m);
                req.UserAgent = UA;
                req.Timeout = 20000;
                req.ReadWriteTimeout = 30000;
                req.AllowAutoRedirect = true;
                req.Accept = "application/json,text/plain,*/*";
                req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    status = (int)resp.StatusCode;
                    using (var s = resp.GetResponseStream())
                    using (var reader = new StreamReader(s, Encoding.UTF8))
                        return reader.ReadToEnd();
                }
            }
            catch (WebException we)
            {
                last = we;
                var r = we.Response as HttpWebResponse;
                status = r != null ? (int)r.StatusCode : 0;
                // The error response is closed here so its connection is released before the next
                // URL is tried.
                if (r != null) r.Close();
            }
            catch (Exception ex)
            {
                last = ex;
                status = 0;
            }
        }
        throw new Exception("网络请求失败：" + (last != null ? last.Message : "未知错误"));
    }

    /// <summary>
    /// Lets the page fetch text through the backend with the same mirror fallback. It replies with
    /// status and body in an "http" event, or a "net" error once every mirror has failed.
    /// </summary>
    void DoHttp(string id, Dictionary<string, object> msg)
    {
        string url = Json.S(msg, "url");
        int st;
        string body;
        try { body = HttpText(url, out st); }
        catch (Exception e) { SendError(id, e.Message, "net"); return; }
        SendRaw(Head(id, "http") + ",\"status\":" + st + ",\"body\":" + Json.Q(body) + "}");
    }

    /// <summary>
    /// Closing always cancels. A page cancel counts only while an install or Java download has set
    /// cancelId. A stray "cancel" sent while idle has no lasting effect, because DoInstall and
    /// DoJavaInstall clear the flag when they start.
    /// </summary>
    bool IsCancelled() { return closing || (cancelRequested && cancelId.Length > 0); }

    /// <summary>
    /// Tries each non-empty URL in order until one download succeeds. got is the running byte count
    /// for the whole operation. It is reset to its starting value before each attempt, so bytes
    /// from a failed mirror are not counted twice: with got at 100 MB, a mirror that fails after 30
    /// MB leaves got at 100 MB before the next mirror starts. A cancel stops the loop at once
    /// instead of trying more mirrors.
    /// </summary>
    void DownloadFile(string id, string stage, string[] urls, string dest, string sha1, ref long got, long total)
    {
        Exception last = null;
        long baseGot = got;
        for (int i = 0; i < urls.Length; i++)
        {
            if (string.IsNullOrEmpty(urls[i])) continue;
            got = baseGot;
            try
            {
                DownloadOne(id, stage, urls[i], dest, sha1, ref got, total);
                return;
            }
            catch (Exception e)
            {
                if (IsCancelled()) throw new Exception("已取消下载");
                last = e;
            }
        }
        throw new Exception("下载失败：" + (last != null ? last.Message : "没有可用地址"));
    }

    /// <summary>
    /// Downloads one URL to dest through a dest.part file, so a partial download never sits at the
    /// final path. An existing dest is reused when no hash is given or its SHA-1 matches, and its
    /// length is added to got; otherwise it is deleted and fetched again. A leftover part file is
    /// resumed from its current length.
    /// </summary>
    void DownloadOne(string id, string stage, string url, string dest, string sha1, ref long got, long total)
    {
        if (File.Exists(dest))
        {
            long l = new FileInfo(dest).Length;
            if (string.IsNullOrEmpty(sha1) || string.Equals(Sha1(dest), sha1, StringComparison.OrdinalIgnoreCase))
            {
                got += l;
                EvtProgress(id, stage, got, total, true);
                return;
            }
            File.Delete(dest);
        }
        string tmp = dest + ".part";
        long resume = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        if (resume > 0) got += resume;

        var req = (HttpWebRequest)WebRequest.Create(url);
        req.UserAgent = UA;
        req.Timeout = 20000;
        req.ReadWriteTimeout = 60000;
        req.AllowAutoRedirect = true;
        req.Accept = "*/*";
        // AddRange with a single value asks for the bytes from resume to the end of the file.
        if (resume > 0) req.AddRange(resume);

        HttpWebResponse resp;
        try { resp = (HttpWebResponse)req.GetResponse(); }
        catch (WebException we)
        {
            var hr = we.Response as HttpWebResponse;
            // A 416 answer to a resume request means the server has nothing past the part file's
            // end. The part is kept only when a SHA-1 is known and matches. Without a hash, or on
            // a mismatch, the part is deleted and got reduced again, and the exception is still
            // rethrown so DownloadFile moves on to the next URL.
            if (hr != null && hr.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && resume > 0)
            {
                // 残留分片已经是完整文件：按 sha1 校验，不行就丢弃重下
                if (!string.IsNullOrEmpty(sha1) && string.Equals(Sha1(tmp), sha1, StringComparison.OrdinalIgnoreCase))
                {
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    EvtProgress(id, stage, got, total, true);
                    hr.Close();
                    return;
                }
                File.Delete(tmp);
                got -= resume;
                resume = 0;
            }
            if (hr != null) hr.Close();
            throw;
        }
        using (resp)
        {
            // A server that ignores the range answers with the whole file instead of 206. The part
            // file is then deleted and its bytes taken back out of got, so the append below starts
            // a fresh file.
            if (resume > 0 && resp.StatusCode != HttpStatusCode.PartialContent)
            {
                got -= resume;
                resume = 0;
                if (File.Exists(tmp)) File.Delete(tmp);
            }
            long len = resp.ContentLength > 0 ? resp.ContentLength : 0;
            // Append mode creates the part file when it is absent and otherwise writes after the
            // resumed bytes.
            using (var input = resp.GetResponseStream())
            using (var output = new FileStream(tmp, FileMode.Append, FileAccess.Write, FileShare.Read))
            {
                byte[] buf = new byte[81920];
                int n;
                DateTime last = DateTime.MinValue;
                // Each 80 KiB read checks for cancellation before writing, so a cancel takes
                // effect within one buffer. The part file stays on disk for a later resume.
                while ((n = input.Read(buf, 0, buf.Length)) > 0)
                {
                    if (IsCancelled()) throw new Exception("已取消下载");
                    output.Write(buf, 0, n);
                    resume += n;
                    got += n;
                    // Progress is also limited to one event per 120 ms per download, on top of the
                    // shared 110 ms throttle in EvtProgress.
                    if ((DateTime.UtcNow - last).TotalMilliseconds > 120)
                    {
                        last = DateTime.UtcNow;
                        EvtProgress(id, stage, got, total, false);
                    }
                }
                output.Flush();
            }
        }
        EvtProgress(id, stage, got, total, true);
        // The hash is checked on the complete part file. A mismatch deletes it so the next attempt
        // starts over rather than resuming a corrupt file.
        if (!string.IsNullOrEmpty(sha1))
        {
            string actual = Sha1(tmp);
            if (!string.Equals(actual, sha1, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tmp);
                throw new Exception("文件校验失败（SHA1）");
            }
        }
        // File.Move fails when the target exists, so any stale dest is removed before the part
        // file is renamed into place.
        if (File.Exists(dest)) File.Delete(dest);
        File.Move(tmp, dest);
    }

    /// <summary>
    /// Hashes the whole file and returns 40 lowercase hex characters. Callers compare the result
    /// case-insensitively with hashes from manifests.
    /// </summary>
    static string Sha1(string path)
    {
        using (var sha = SHA1.Create())
        using (var fs = File.OpenRead(path))
        {
            byte[] h = sha.ComputeHash(fs);
            var sb = new StringBuilder();
            for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
            return sb.ToString();
        }
    }

    // ---------------------------------------------------------------- 安装整合包

    void DoInstall(string id, Dictionary<string, object> msg)
    {
        // Installs one server instance under instances\<slug>. It gets the pack archive, reads its
        // index, downloads the server-side files, unpacks overrides, writes eula.txt and
        // server.properties, then sets up the loader. All stages share got and total so the page
        // can show a single bar. Resetting cancelRequested drops any cancel left from an earlier
        // request, and cancelId turns cancel checks on until the finally block clears it. Any
        // exception ends the install with one "install" error, and files already written stay in
        // place.
        cancelRequested = false;
        cancelId = id;

        // The slug is cleaned to a bare folder name, and a slug that cleans to empty becomes
        // "instance".
        string slug = SafeName(Json.S(msg, "slug"));
        string name = Json.S(msg, "name");
        if (name.Length == 0) name = slug;
        if (slug.Length == 0) slug = "instance";

        string inst = Path.Combine(Path.Combine(baseDir, "instances"), slug);
        string cacheDir = Path.Combine(baseDir, "cache");
        var pack = Json.O(msg, "mrpack");
        var loader = Json.O(msg, "loader");

        long got = 0, total = 0;
        string archive = null;
        ZipArchive zip = null;
        try
        {
            Directory.CreateDirectory(inst);
            Directory.CreateDirectory(cacheDir);

            // A declared pack size seeds total, so the first download has a scale.
            long packSize = pack != null ? (long)Json.N(pack, "size") : 0;
            total += packSize > 0 ? packSize : 0;

            // 1) 下载/定位整合包
            EvtStage(id, "pack", "准备整合包文件");
            if (pack != null)
            {
                string local = Json.S(pack, "path");
                // An existing local archive path is used in place, with a forced 1/1 progress
                // event instead of a download.
                if (local.Length > 0 && File.Exists(local))
                {
                    archive = local;
                    EvtProgress(id, "pack", 1, 1, true);
                }
                else
                {
                    string url = Json.S(pack, "url");
                    string sha1 = Json.S(pack, "sha1");
                    archive = Path.Combine(cacheDir, slug + ".mrpack");
                    // Without a declared size, a cached archive from an earlier run supplies the
                    // scale. total is kept at least 1.
                    if (packSize <= 0 && File.Exists(archive)) packSize = new FileInfo(archive).Length;
                    if (total <= 0) total = packSize > 0 ? packSize : 1;
                    DownloadFile(id, "pack", Mirrors(url), archive, sha1, ref got, total);
                }
            }

            // 2) 读取 modrinth.index.json
            Dictionary<string, object> index = null;
            List<object> files = new List<object>();
            long oSize = 0;
            int oCount = 0;
            // With no loader object the type defaults to vanilla. Otherwise type, game version and
            // loader version come from the page, and the index only fills the gaps.
            string loaderType = loader != null ? Json.S(loader, "type") : "vanilla";
            string mc = loader != null ? Json.S(loader, "mc") : "";
            string loaderVer = loader != null ? Json.S(loader, "ver") : "";
            if (archive != null)
            {
                // The archive stays open in zip until the finally block, because overrides are
                // extracted from it later in the same call.
                zip = ZipFile.OpenRead(archive);
                ZipArchiveEntry indexEntry = zip.GetEntry("modrinth.index.json");
                if (indexEntry == null) throw new Exception("整合包内缺少 modrinth.index.json，可能不是 mrpack 格式");
                using (var rd = new StreamReader(indexEntry.Open(), Encoding.UTF8))
                    index = Json.ParseObject(rd.ReadToEnd());
                files = Json.A(index, "files");

                // 推断加载器与游戏版本
                var dep = Json.O(index, "dependencies");
                if (dep != null)
                {
                    if (mc.Length == 0) mc = Json.S(dep, "minecraft");
                    string forge = Json.S(dep, "forge");
                    string neo = Json.S(dep, "neoforge");
                    string fab = Json.S(dep, "fabric-loader");
                    string quilt = Json.S(dep, "quilt-loader");
                    // When the type is empty or "auto", the loader is picked from the index
                    // dependencies in the order neoforge, forge, fabric, quilt, so a pack listing
                    // both forge and neoforge is treated as NeoForge. With no loader dependency
                    // the type becomes vanilla.
                    if (loaderType.Length == 0 || loaderType == "auto")
                    {
                        if (neo.Length > 0) { loaderType = "neoforge"; loaderVer = neo; }
                        else if (forge.Length > 0) { loaderType = "forge"; loaderVer = forge; }
                        else if (fab.Length > 0) { loaderType = "fabric"; loaderVer = fab; }
                        else if (quilt.Length > 0) { loaderType = "quilt"; loaderVer = quilt; }
                        else loaderType = "vanilla";
                    }
                    else if (loaderVer.Length == 0)
                    {
                        // When the page named a type but no version, the version comes only from
                        // the dependency matching that type.
                        if (loaderType == "neoforge" && neo.Length > 0) loaderVer = neo;
                        else if (loaderType == "forge" && forge.Length > 0) loaderVer = forge;
                        else if (loaderType == "fabric" && fab.Length > 0) loaderVer = fab;
                        else if (loaderType == "quilt" && quilt.Length > 0) loaderVer = quilt;
                    }
                }

                // Counts and sizes the files under overrides/ and server-overrides/ ahead of
                // extraction, for the total and for the overrides progress. Entries ending in "/"
                // are folders and are skipped.
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string full = e.FullName.Replace('\\', '/');
                    if ((full.StartsWith("overrides/") || full.StartsWith("server-overrides/")) && !full.EndsWith("/"))
                    {
                        oSize += e.Length;
                        oCount++;
                    }
                }
            }

            // 3) 汇总待下载文件（跳过仅客户端）
            long filesSize = 0;
            var list = new List<Dictionary<string, object>>();
            // Files whose env.server is "unsupported" are skipped. The rest, including entries
            // with no env at all, are downloaded, and their fileSize is added to the total.
            for (int i = 0; i < files.Count; i++)
            {
                var f = Json.AsDict(files[i]);
                if (f == null) continue;
                var en = Json.O(f, "env");
                string es = en != null ? Json.S(en, "server") : "";
                if (es == "unsupported") continue;
                list.Add(f);
                filesSize += (long)Json.N(f, "fileSize");
            }
            // The overall total adds a fixed 60 MB allowance for the loader stage. For example, a
            // 50 MB pack with 200 MB of files and 10 MB of overrides gives 50+200+10+60 = 320 MB.
            // If more bytes have already been counted than this estimate, total is lifted just
            // above got.
            total = packSize + filesSize + oSize + 60L * 1024 * 1024;
            if (total < got) total = got + 1;

            EvtStage(id, "files", "下载服务端文件（" + list.Count + " 个）");
            for (int i = 0; i < list.Count; i++)
            {
                if (IsCancelled()) throw new Exception("已取消安装");
                var f = list[i];
                string rel = Json.S(f, "path");
                // Paths from the index that are empty or would resolve outside the instance folder
                // come back null and are skipped without an error.
                string dest = SafeCombine(inst, rel);
                if (dest == null) continue;
                string dirp = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dirp)) Directory.CreateDirectory(dirp);
                string sha1 = "";
                var hashes = Json.O(f, "hashes");
                if (hashes != null) sha1 = Json.S(hashes, "sha1");
                string[] ds = Json.StringArray(Json.A(f, "downloads"));
                // Each file's own download URLs are tried in order, with no mirror rewriting. The
                // sha1 hash is verified when present.
                DownloadFile(id, "files", ds, dest, sha1, ref got, total);
            }
            EvtProgress(id, "files", got, total, true);

            // 4) 解压 overrides / server-overrides
            EvtStage(id, "overrides", "解压服务端覆盖文件");
            if (zip != null && oCount > 0)
            {
                int done = 0;
                // server-overrides 最后解压，覆盖同名的 overrides 文件
                foreach (ZipArchiveEntry e in zip.Entries.OrderBy(x => x.FullName.Replace('\\', '/').StartsWith("server-overrides/")))
                {
                    if (IsCancelled()) throw new Exception("已取消安装");
                    string full = e.FullName.Replace('\\', '/');
                    string rel = null;
                    if (full.StartsWith("server-overrides/")) rel = full.Substring("server-overrides/".Length);
                    else if (full.StartsWith("overrides/")) rel = full.Substring("overrides/".Length);
                    // Folder entries and the bare prefix folders are skipped, because
                    // ExtractToFile needs a file target.
                    if (rel == null || rel.Length == 0 || rel.EndsWith("/")) continue;
                    string dest = SafeCombine(inst, rel);
                    if (dest == null) continue;
                    string dirp = Path.GetDirectoryName(dest);
                    if (!string.IsNullOrEmpty(dirp)) Directory.CreateDirectory(dirp);
                    e.ExtractToFile(dest, true);
                    done++;
                    // Overrides progress is counted in files, not bytes: one event per 20 files,
                    // then a forced final oCount/oCount.
                    if (done % 20 == 0) EvtProgress(id, "overrides", done, oCount, false);
                }
                EvtProgress(id, "overrides", oCount, oCount, true);
            }

            // 5) 服务器配置文件
            EvtStage(id, "config", "写入服务器配置");
            // The server refuses to run without eula=true in eula.txt, so the file is written on
            // every install.
            File.WriteAllText(Path.Combine(inst, "eula.txt"), "eula=true\r\n", new UTF8Encoding(false));
            WriteServerProps(inst, msg);
            EvtProgress(id, "config", 1, 1, true);

            // 6) 运行加载器安装器
            EvtStage(id, "loader", "准备服务端加载器");
            if (loaderType.Length == 0) loaderType = "vanilla";
            // The game version may come from the page or from the index. Without either the loader
            // cannot be set up, so the install fails here, after all files are already in place.
            if (mc.Length == 0) throw new Exception("缺少游戏版本信息");
            // A value under 1024 MB, including a missing one, falls back to 4096 MB. Only the
            // Forge and NeoForge path uses it, to write user_jvm_args.txt.
            int memMb = (int)Json.N(msg, "mem");
            if (memMb < 1024) memMb = 4096;
            InstallLoader(id, inst, loaderType, mc, loaderVer, memMb, ref got, total);

            EvtDone(id, inst);
        }
        catch (Exception e)
        {
            SendError(id, e.Message, "install");
        }
        finally
        {
            if (zip != null) { try { zip.Dispose(); } catch { } }
            cancelId = "";
        }
    }

    /// <summary>
    /// Sets up the server jar for the chosen loader type inside dir. Vanilla and Paper download
    /// jars directly. Fabric downloads its launcher jar and then tries to pre-fetch the vanilla
    /// jar, logging a failure instead of throwing. Forge and NeoForge download their installer and
    /// run it with Java. Quilt and unknown types throw. got and total carry on from DoInstall.
    /// </summary>
    void InstallLoader(string id, string dir, string type, string mc, string ver, int memMb, ref long got, long total)
    {
        if (type == "vanilla")
        {
            EnsureVanillaServer(id, dir, mc, ref got, total);
            return;
        }
        if (type == "paper")
        {
            DownloadPaper(id, dir, mc, ref got, total);
            PrecachePaperVanilla(id, dir, mc, ref got, total);
            return;
        }
        if (type == "fabric")
        {
            // The launcher jar is built per request from the game and loader versions, so it is
            // downloaded without a hash.
            string url = "https://meta.fabricmc.net/v2/versions/loader/" + Uri.EscapeDataString(mc) + "/" + Uri.EscapeDataString(ver) + "/server/jar";
            DownloadFile(id, "loader", Mirrors(url), Path.Combine(dir, "fabric-server-launch.jar"), "", ref got, total);
            try { EnsureVanillaServer(id, dir, mc, ref got, total); }
            catch (Exception e) { EvtLog(id, "原版服务端预下载失败，首次启动时会自动下载：" + e.Message); }
            return;
        }
        if (type == "quilt")
            throw new Exception("Quilt 服务端暂不支持自动安装，请改选该整合包的 Fabric 版本");
        if (type == "forge" || type == "neoforge")
        {
            // Running the installer needs a Java executable. FindJava prefers version 17 or newer
            // and falls back to any Java it found.
            string java = FindJava();
            if (java.Length == 0) throw new Exception("安装 " + type + " 需要 Java，但未检测到，请先在设置里安装 Java 21");
            string fileName, url;
            if (type == "forge")
            {
                fileName = "forge-" + mc + "-" + ver + "-installer.jar";
                url = "https://maven.minecraftforge.net/net/minecraftforge/forge/" + Uri.EscapeDataString(mc + "-" + ver) + "/" + Uri.EscapeDataString(fileName);
            }
            else
            {
                fileName = "neoforge-" + ver + "-installer.jar";
                url = "https://maven.neoforged.net/releases/net/neoforged/neoforge/" + Uri.EscapeDataString(ver) + "/" + Uri.EscapeDataString(fileName);
            }
            // FileIn throws when the composed name contains characters not allowed in a file name,
            // such as path separators.
            string installer = FileIn(dir, fileName);
            EvtStage(id, "loader", "下载 " + (type == "forge" ? "Forge" : "NeoForge") + " 安装器");
            DownloadFile(id, "loader", Mirrors(url), installer, "", ref got, total);
            EvtStage(id, "loader", "运行加载器安装器（首次需要几分钟）");
            // The installer may fetch libraries itself, so it gets up to 15 minutes, and its
            // output is streamed to the page as log lines.
            RunJava(id, java, dir, "-jar \"" + installer + "\" --installServer", 15 * 60 * 1000);
            // BuildLaunchArgs passes this file as an @file argument. -Xms is half of -Xmx with a
            // 512 MB floor, so 4096 gives -Xmx4096M and -Xms2048M, and 1024 gives -Xms512M.
            File.WriteAllText(Path.Combine(dir, "user_jvm_args.txt"),
                "-Xmx" + memMb + "M\r\n-Xms" + Math.Max(512, memMb / 2) + "M\r\n", new UTF8Encoding(false));
            // Marks the loader stage complete by reporting got equal to total, since the
            // installer's own progress is not measured.
            EvtProgress(id, "loader", total, total, true);
            return;
        }
        throw new Exception("未知的服务端类型：" + type);
    }

    /// <summary>
    /// Gets server.jar through EnsureVanillaServer and copies it into the instance as
    /// cache\mojang_&lt;version&gt;.jar. A copy of the same length that is already there is left as
    /// it is.
    /// </summary>
    void PrecachePaperVanilla(string id, string dir, string mc, ref long got, long total)
    {
        // 预置官方原版服务端缓存，Paper 首次启动时直接使用，无需再次下载。失败不阻断安装。
        try
        {
            EvtStage(id, "loader", "预置原版服务端缓存");
            EnsureVanillaServer(id, dir, mc, ref got, total);
            string source = Path.Combine(dir, "server.jar");
            if (!File.Exists(source)) return;
            string cache = Path.Combine(dir, "cache");
            Directory.CreateDirectory(cache);
            string target = FileIn(cache, "mojang_" + mc + ".jar");
            if (File.Exists(target) && new FileInfo(target).Length == new FileInfo(source).Length) return;
            if (File.Exists(target)) File.Delete(target);
            File.Copy(source, target, true);
            EvtLog(id, "已预置原版服务端缓存，Paper 首次启动无需再次下载");
        }
        catch (Exception e)
        {
            EvtLog(id, "预置原版缓存失败，Paper 启动时会自行下载：" + e.Message);
        }
    }

    /// <summary>
    /// Fetches the vanilla server.jar for version mc into dir, unless a file over 1 MB is already
    /// there. The version manifest is scanned for an entry whose id equals mc exactly, and that
    /// version's own JSON supplies the server URL, size and SHA-1. If the lookup fails or finds no
    /// server entry, only the mirror URL is tried and no hash is checked, because sha stays empty.
    /// </summary>
    void EnsureVanillaServer(string id, string dir, string mc, ref long got, long total)
    {
        string target = Path.Combine(dir, "server.jar");
        if (File.Exists(target) && new FileInfo(target).Length > 1024 * 1024) return;
        EvtStage(id, "loader", "下载原版服务端 " + mc);
        string url = null;
        long size = 0;
        string sha = "";
        try
        {
            int st;
            string body = HttpText("https://piston-meta.mojang.com/mc/game/version_manifest_v2.json", out st);
            var manifest = Json.ParseObject(body);
            var versions = Json.A(manifest, "versions");
            for (int i = 0; i < versions.Count; i++)
            {
                var v = Json.AsDict(versions[i]);
                if (Json.S(v, "id") != mc) continue;
                string vurl = Json.S(v, "url");
                string vb = HttpText(vurl, out st);
                var vd = Json.ParseObject(vb);
                var downloads = Json.O(vd, "downloads");
                var server = downloads != null ? Json.O(downloads, "server") : null;
                if (server != null)
                {
                    url = Json.S(server, "url");
                    size = (long)Json.N(server, "size");
                    sha = Json.S(server, "sha1");
                }
                break;
            }
        }
        catch (Exception e) { EvtLog(id, "版本清单获取失败，改用镜像：" + e.Message); }
        // total is a local copy here. A known size resets it to got plus that size, so this
        // download's progress reaches 100% without changing the caller's total.
        if (size > 0) total = got + size;
        var urls = new List<string>();
        if (url != null && url.Length > 0) urls.Add(url);
        // The mirror URL is always added after the official one. It is the only URL when the
        // manifest lookup failed.
        urls.Add("https://bmclapi2.bangbang93.com/version/" + Uri.EscapeDataString(mc) + "/server");
        DownloadFile(id, "loader", urls.ToArray(), target, sha, ref got, total);
    }

    /// <summary>
    /// Finds the newest Paper build for mc and downloads its server jar into dir. The build with
    /// the highest numeric id wins. Its download named "server:default" is preferred, else the
    /// first key found that starts with "server". Any failure in the lookup falls back to a mirror
    /// URL with a fixed file name. The chosen jar name goes into paper-jar.txt, which
    /// BuildLaunchArgs reads to know what to start.
    /// </summary>
    void DownloadPaper(string id, string dir, string mc, ref long got, long total)
    {
        EvtStage(id, "loader", "查询 Paper 构建 " + mc);
        string fileName = "";
        string url = "";
        long size = 0;
        try
        {
            int st;
            string body = HttpText("https://fill.papermc.io/v3/projects/paper/versions/" + Uri.EscapeDataString(mc) + "/builds", out st);
            // Anything the parser returns other than a List<object> counts as no builds.
            var builds = Json.Parse(body) as List<object>;
            if (builds == null || builds.Count == 0) throw new Exception("没有可用的构建");
            Dictionary<string, object> pick = null;
            long best = -1;
            for (int i = 0; i < builds.Count; i++)
            {
                var b = Json.AsDict(builds[i]);
                if (b == null) continue;
                long bid = (long)Json.N(b, "id");
                if (bid > best) { best = bid; pick = b; }
            }
            if (pick == null) throw new Exception("构建列表为空");
            var downloads = Json.O(pick, "downloads");
            var server = downloads != null ? Json.O(downloads, "server:default") : null;
            if (server == null && downloads != null)
            {
                foreach (var kv in downloads)
                {
                    if (kv.Key.StartsWith("server"))
                    {
                        server = kv.Value as Dictionary<string, object>;
                        if (server != null) break;
                    }
                }
            }
            if (server == null) throw new Exception("没有服务端下载地址");
            url = Json.S(server, "url");
            fileName = Json.S(server, "name");
            size = (long)Json.N(server, "size");
            // When the API gives no name, the file is named from the version and build id, as
            // paper-<mc>-<id>.jar.
            if (fileName.Length == 0) fileName = "paper-" + mc + "-" + best + ".jar";
        }
        catch (Exception e) { EvtLog(id, "Paper 官方 API 不可用（" + e.Message + "），尝试备用地址"); }
        if (url.Length == 0)
        {
            EvtLog(id, "改用 BMCLAPI 镜像下载 Paper");
            fileName = "paper-" + mc + "-latest.jar";
            url = "https://bmclapi2.bangbang93.com/paper/" + Uri.EscapeDataString(mc) + "/latest/download";
        }
        if (size > 0) total = got + size;
        EvtStage(id, "loader", "下载 Paper 服务端");
        // The jar is downloaded without a hash check. FileIn rejects an API-supplied name that is
        // not a plain file name.
        DownloadFile(id, "loader", Mirrors(url), FileIn(dir, fileName), "", ref got, total);
        File.WriteAllText(Path.Combine(dir, "paper-jar.txt"), fileName, new UTF8Encoding(false));
    }

    /// <summary>
    /// Runs java with args in dir and waits, streaming stdout and stderr lines to the page as log
    /// events. The wait polls every 200 ms so a cancel or the timeout can kill the process. The
    /// timeout is counted by adding 200 per poll, so it measures sleep time rather than exact wall
    /// time. A non-zero exit code is raised as an error.
    /// </summary>
    void RunJava(string id, string java, string dir, string args, int timeoutMs)
    {
        var psi = new ProcessStartInfo(java, args);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        using (var p = new Process())
        {
            p.StartInfo = psi;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) EvtLog(id, e.Data); };
            p.ErrorDataReceived += (s, e) => { if (e.Data != null) EvtLog(id, e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            int waited = 0;
            while (!p.HasExited)
            {
                if (IsCancelled()) { try { p.Kill(); } catch { } throw new Exception("已取消安装"); }
                if (waited > timeoutMs) { try { p.Kill(); } catch { } throw new Exception("加载器安装超时，请检查网络"); }
                System.Threading.Thread.Sleep(200);
                waited += 200;
            }
            if (p.ExitCode != 0) throw new Exception("加载器安装失败，退出码 " + p.ExitCode);
        }
    }

    /// <summary>
    /// Keeps an existing server.properties and changes only four keys. An empty or unreadable file
    /// is first replaced by a default template. The port must be 1–65535, otherwise 25565 is used,
    /// so both a missing port and 70000 give 25565. online-mode follows the page's online flag,
    /// motd defaults to the app name, and max-players is always 10.
    /// </summary>
    void WriteServerProps(string dir, Dictionary<string, object> msg)
    {
        string path = Path.Combine(dir, "server.properties");
        string text = "";
        if (File.Exists(path))
        {
            try { text = File.ReadAllText(path, Encoding.UTF8); } catch { text = ""; }
        }
        if (text.Trim().Length == 0)
            text = "server-port=25565\r\nonline-mode=true\r\nmax-players=10\r\nmotd=A Minecraft Server\r\nview-distance=8\r\nsimulation-distance=8\r\nlevel-name=world\r\nenable-command-block=true\r\n";
        int port = (int)Json.N(msg, "port");
        if (port <= 0 || port > 65535) port = 25565;
        string motd = Json.S(msg, "motd");
        if (motd.Length == 0) motd = "TALMEVIO 一键开服";
        text = SetProp(text, "server-port", port.ToString(CultureInfo.InvariantCulture));
        text = SetProp(text, "online-mode", Json.B(msg, "online") ? "true" : "false");
        text = SetProp(text, "motd", motd);
        text = SetProp(text, "max-players", "10");
        File.WriteAllText(path, text, new UTF8Encoding(false));
    }

    /// <summary>
    /// Replaces every line starting with key= (multiline mode), or else appends key=value on a new
    /// line, adding a line break first if the text lacks one. The replacement goes through a
    /// MatchEvaluator, so a "$" in the value is inserted literally instead of being read as a group
    /// reference. Regex.Escape keeps regex characters in keys literal.
    /// </summary>
    static string SetProp(string text, string key, string value)
    {
        string pattern = "(?m)^" + Regex.Escape(key) + "=.*$";
        if (Regex.IsMatch(text, pattern)) return Regex.Replace(text, pattern, m => key + "=" + value);
        if (!text.EndsWith("\n")) text += "\r\n";
        return text + key + "=" + value + "\r\n";
    }

    /// <summary>
    /// Turns page input into one folder name. Characters invalid in file names, including both
    /// slashes, are dropped; spaces become dashes; leading and trailing dashes and dots are
    /// trimmed; the result is cut to 64 characters. For example, " My Pack " becomes "-My-Pack-"
    /// and then "My-Pack", and ".." trims to empty. null gives an empty string.
    /// </summary>
    static string SafeName(string s)
    {
        if (s == null) return "";
        var sb = new StringBuilder();
        char[] bad = Path.GetInvalidFileNameChars();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (Array.IndexOf(bad, c) >= 0) continue;
            if (c == ' ') c = '-';
            sb.Append(c);
        }
        string r = sb.ToString().Trim('-', '.');
        if (r.Length > 64) r = r.Substring(0, 64);
        return r;
    }

    /// <summary>
    /// Accepts only a plain file name: empty names, ".", ".." and names with invalid file name
    /// characters, such as separators, throw instead of being combined.
    /// </summary>
    static string FileIn(string dir, string name)
    {
        if (string.IsNullOrEmpty(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name == "." || name == "..")
            throw new Exception("无效的文件名：" + name);
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// Resolves a relative archive or index path under root. It returns null when the path is
    /// empty, absolute, contains a colon or any ".." segment, or resolves outside root. Backslashes
    /// are turned into slashes first so both separator styles are checked. The final prefix test
    /// adds a trailing separator to root, so a sibling like instances\pack2 cannot pass for root
    /// instances\pack. For example, "mods/a.jar" gives root\mods\a.jar, and "config/../x" gives
    /// null.
    /// </summary>
    static string SafeCombine(string root, string rel)
    {
        if (string.IsNullOrEmpty(rel)) return null;
        rel = rel.Replace('\\', '/');
        if (rel.StartsWith("/") || rel.Contains(":") || rel.Contains("../") || rel.StartsWith("..")) return null;
        var parts = rel.Split('/');
        for (int i = 0; i < parts.Length; i++) if (parts[i] == "..") return null;
        string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', '\\')));
        string r = Path.GetFullPath(root);
        if (!r.EndsWith(Path.DirectorySeparatorChar.ToString())) r += Path.DirectorySeparatorChar;
        if (!full.StartsWith(r, StringComparison.OrdinalIgnoreCase)) return null;
        return full;
    }

    // ---------------------------------------------------------------- 服务器控制

    void DoLaunch(string id, Dictionary<string, object> msg)
    {
        // Starts the instance's server with stdin, stdout and stderr redirected, and keeps the
        // Process in server for the stop and stdin commands. Java comes from the page when given,
        // else from FindJava. Memory under 1024 MB falls back to 4096 MB. Console lines go to
        // OnServerLine, and the exit is reported as an "exit" event carrying the launch request's
        // id.
        if (server != null && !server.HasExited)
        {
            SendError(id, "服务器已经在运行", "running");
            return;
        }
        string slug = SafeName(Json.S(msg, "slug"));
        string dir = Path.Combine(Path.Combine(baseDir, "instances"), slug);
        if (!Directory.Exists(dir))
        {
            SendError(id, "实例目录不存在，请先安装", "nodir");
            return;
        }
        string java = Json.S(msg, "java");
        if (java.Length == 0) java = FindJava();
        if (java.Length == 0)
        {
            SendError(id, "未检测到 Java，请先在设置里安装 Java 21", "nojava");
            return;
        }
        int mem = (int)Json.N(msg, "mem");
        if (mem < 1024) mem = 4096;
        // A failure while building arguments is logged and then treated the same as finding no
        // launchable jar.
        string args = null;
        try { args = BuildLaunchArgs(dir, mem); }
        catch (Exception e) { EvtLog(id, "解析启动参数失败：" + e.Message); }
        if (args == null) { SendError(id, "没有找到可启动的服务端文件，请重新安装", "nojar"); return; }

        var psi = new ProcessStartInfo(java, args);
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardInput = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        try
        {
            server = new Process();
            server.StartInfo = psi;
            server.OutputDataReceived += OnServerLine;
            server.ErrorDataReceived += OnServerLine;
            server.EnableRaisingEvents = true;
            // Exited fires on a pool thread after the process ends, and only because
            // EnableRaisingEvents is set.
            server.Exited += (s, e) =>
            {
                SendRaw(Head(id, "exit") + ",\"code\":" + (server != null ? server.ExitCode : -1) + "}");
            };
            server.Start();
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();
            SendRaw(Head(id, "started") + ",\"dir\":" + Json.Q(dir) + "}");
        }
        catch (Exception e) { server = null; SendError(id, "启动失败：" + e.Message, "launch"); }
    }

    /// <summary>
    /// Chooses how to start the server, trying in order: a Forge or NeoForge win_args.txt under
    /// libraries, a Fabric or Quilt launch jar, the jar named in paper-jar.txt, server.jar, then
    /// any root jar whose name lacks "installer". Every choice gets the same -Xmx/-Xms pair, UTF-8
    /// file encoding and nogui. Returns null when nothing matches.
    /// </summary>
    string BuildLaunchArgs(string dir, int mem)
    {
        string memArgs = "-Xmx" + mem + "M -Xms" + Math.Max(512, mem / 2) + "M";
        // Forge/NeoForge 新版选择参数文件
        string libs = Path.Combine(dir, "libraries");
        if (Directory.Exists(libs))
        {
            string[] w = Directory.GetFiles(libs, "win_args.txt", SearchOption.AllDirectories);
            for (int i = 0; i < w.Length; i++)
            {
                string rel = w[i].Substring(dir.Length).TrimStart('\\', '/');
                // A case-insensitive match on "forge" also matches neoforge paths. The args file
                // is passed as @"path" relative to dir, which works because the process runs with
                // dir as its working directory.
                if (rel.IndexOf("forge", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // When the installer step wrote user_jvm_args.txt, it is passed as another @file
                // ahead of the loader's argument file.
                string extra = File.Exists(Path.Combine(dir, "user_jvm_args.txt")) ? "@user_jvm_args.txt " : "";
                return memArgs + " -Dfile.encoding=UTF-8 " + extra + "@\"" + rel + "\" nogui";
            }
            string[] u = Directory.GetFiles(libs, "unix_args.txt", SearchOption.AllDirectories);
            if (u.Length > 0 && w.Length > 0)
            {
                string rel = w[0].Substring(dir.Length).TrimStart('\\', '/');
                string extra = File.Exists(Path.Combine(dir, "user_jvm_args.txt")) ? "@user_jvm_args.txt " : "";
                return memArgs + " -Dfile.encoding=UTF-8 " + extra + "@\"" + rel + "\" nogui";
            }
        }
        string[] launchers = new[] { "fabric-server-launch.jar", "quilt-server-launch.jar" };
        for (int i = 0; i < launchers.Length; i++)
        {
            string jar = Path.Combine(dir, launchers[i]);
            if (File.Exists(jar)) return memArgs + " -Dfile.encoding=UTF-8 -jar \"" + launchers[i] + "\" nogui";
        }
        string paperHint = Path.Combine(dir, "paper-jar.txt");
        if (File.Exists(paperHint))
        {
            string name = File.ReadAllText(paperHint).Trim();
            if (name.Length > 0 && File.Exists(Path.Combine(dir, name))) return memArgs + " -Dfile.encoding=UTF-8 -jar \"" + name + "\" nogui";
        }
        string serverJar = Path.Combine(dir, "server.jar");
        if (File.Exists(serverJar)) return memArgs + " -Dfile.encoding=UTF-8 -jar \"server.jar\" nogui";
        // 兜底：任意一个非 installer 的根目录 jar
        string[] any = Directory.GetFiles(dir, "*.jar", SearchOption.TopDirectoryOnly);
        for (int i = 0; i < any.Length; i++)
        {
            string name = Path.GetFileName(any[i]);
            // Installer jars are skipped, and the first remaining jar in directory listing order
            // is used.
            if (name.IndexOf("installer", StringComparison.OrdinalIgnoreCase) >= 0) continue;
            return memArgs + " -Dfile.encoding=UTF-8 -jar \"" + name + "\" nogui";
        }
        return null;
    }

    /// <summary>
    /// Handles each console line of the running server on the process's reader thread. Every line
    /// is forwarded as an "srv" log event, and more events are derived by pattern: "Done (" means
    /// ready, "&lt;name&gt; joined/left the game" with a 1–16 character name gives a player event,
    /// and "Stopping server" gives stopping. For example, "…: Player1 joined the game" sends player
    /// Player1 with joined true.
    /// </summary>
    void OnServerLine(object sender, DataReceivedEventArgs e)
    {
        if (e.Data == null) return;
        string line = e.Data;
        SendRaw(Head("srv", "log") + ",\"line\":" + Json.Q(line) + "}");
        if (line.IndexOf("Done (", StringComparison.Ordinal) >= 0)
            SendRaw(Head("srv", "ready") + "}");
        Match m = Regex.Match(line, @"([A-Za-z0-9_]{1,16}) (joined|left) the game");
        if (m.Success)
            SendRaw(Head("srv", "player") + ",\"name\":" + Json.Q(m.Groups[1].Value) + ",\"joined\":" + (m.Groups[2].Value == "joined" ? "true" : "false") + "}");
        if (line.IndexOf("Stopping server", StringComparison.OrdinalIgnoreCase) >= 0)
            SendRaw(Head("srv", "stopping") + "}");
    }

    /// <summary>
    /// Asks the server to shut down by writing "stop" to its console. A pool thread then watches it
    /// for up to 60 × 200 ms = 12 seconds before killing it. The process is captured in a local, so
    /// a later launch that replaces server does not change which process is watched.
    /// </summary>
    void DoStopServer()
    {
        Process p = server;
        if (p == null || p.HasExited) return;
        try { p.StandardInput.WriteLine("stop"); p.StandardInput.Flush(); }
        catch { }
        ThreadPool.QueueUserWorkItem(st =>
        {
            var proc = (Process)st;
            for (int i = 0; i < 60; i++)
            {
                if (proc.HasExited) return;
                System.Threading.Thread.Sleep(200);
            }
            try { proc.Kill(); } catch { }
        }, p);
    }

    /// <summary>
    /// Sends one console line to the running server. Empty text, no server or an exited server are
    /// ignored, and write errors are swallowed.
    /// </summary>
    void DoStdin(string text)
    {
        Process p = server;
        if (p == null || p.HasExited || string.IsNullOrEmpty(text)) return;
        try { p.StandardInput.WriteLine(text); p.StandardInput.Flush(); } catch { }
    }

    /// <summary>
    /// Sets closing before anything else, so SendRaw stops posting and running downloads see
    /// IsCancelled. A running server is sent "stop" and given 2.5 seconds, blocking the UI thread,
    /// before it is killed.
    /// </summary>
    void OnClosing(object sender, FormClosingEventArgs e)
    {
        closing = true;
        cancelRequested = true;
        Process p = server;
        if (p != null && !p.HasExited)
        {
            try { p.StandardInput.WriteLine("stop"); } catch { }
            try { if (!p.WaitForExit(2500)) p.Kill(); } catch { }
        }
    }

    // ---------------------------------------------------------------- Java

    static List<string[]> JavaCandidates()
    {
        // Builds the Java install list once per process. Paths come from JAVA_HOME, every
        // subfolder of common vendor folders under Program Files, local app data and .jdks, the
        // output of where.exe, and any java.exe under the app's runtime\java folder. Missing files
        // are dropped, and duplicates are removed case-insensitively, keeping the first. Each
        // remaining exe is run once to read its version. The list is sorted by major version,
        // highest first, which FindJava relies on.
        if (javaCandidates != null) return javaCandidates;
        var paths = new List<string>();
        string home = Environment.GetEnvironmentVariable("JAVA_HOME");
        if (!string.IsNullOrEmpty(home)) paths.Add(Path.Combine(home, "bin", "java.exe"));
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string lad = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] roots = new[]
        {
            Path.Combine(pf, "Java"),
            Path.Combine(pf, "Eclipse Adoptium"),
            Path.Combine(pf, "Microsoft"),
            Path.Combine(pf, "Zulu"),
            Path.Combine(pf, "BellSoft"),
            Path.Combine(pf, "Amazon Corretto"),
            Path.Combine(pf86, "Java"),
            Path.Combine(lad, "Programs", "Eclipse Adoptium"),
            Path.Combine(lad, "Programs", "Microsoft"),
            Path.Combine(user, ".jdks")
        };
        for (int i = 0; i < roots.Length; i++)
        {
            try
            {
                if (!Directory.Exists(roots[i])) continue;
                string[] dirs = Directory.GetDirectories(roots[i]);
                for (int j = 0; j < dirs.Length; j++)
                    paths.Add(Path.Combine(dirs[j], "bin", "java.exe"));
                paths.Add(Path.Combine(roots[i], "bin", "java.exe"));
            }
            catch { }
        }
        try
        {
            // where.exe prints one matching path per line. The output is read to the end before
            // the 2 second wait.
            var psi = new ProcessStartInfo("where.exe", "java");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                string outp = p.StandardOutput.ReadToEnd();
                p.WaitForExit(2000);
                string[] lines = outp.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length; i++) paths.Add(lines[i].Trim());
            }
        }
        catch { }
        // 应用自带运行时（如果有）
        string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "java");
        try
        {
            if (Directory.Exists(bundled))
            {
                string[] found = Directory.GetFiles(bundled, "java.exe", SearchOption.AllDirectories);
                for (int i = 0; i < found.Length; i++) paths.Add(found[i]);
            }
        }
        catch { }
        // 去重 + 版本信息
        var result = new List<string[]>();
        for (int i = 0; i < paths.Count; i++)
        {
            try
            {
                if (!File.Exists(paths[i])) continue;
                bool seen = false;
                for (int j = 0; j < result.Count; j++)
                    if (string.Equals(result[j][0], paths[i], StringComparison.OrdinalIgnoreCase)) { seen = true; break; }
                if (seen) continue;
                result.Add(new[] { paths[i], JavaVersion(paths[i]) });
            }
            catch { }
        }
        result.Sort((a, b) => JavaMajor(b[1]).CompareTo(JavaMajor(a[1])));
        javaCandidates = result;
        return result;
    }

    /// <summary>
    /// Runs java -version, which prints to stderr, and falls back to stdout when stderr is empty.
    /// It returns the text inside the first version "…" quotes. Any failure or no match gives an
    /// empty string.
    /// </summary>
    static string JavaVersion(string exe)
    {
        try
        {
            var psi = new ProcessStartInfo(exe, "-version");
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardOutput = true;
            using (var p = Process.Start(psi))
            {
                string text = p.StandardError.ReadToEnd();
                if (text.Length == 0) text = p.StandardOutput.ReadToEnd();
                p.WaitForExit(2500);
                Match m = Regex.Match(text, "version \"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Reads the major version from a version string: the old 1.x form uses its second number,
    /// newer forms their first. For example, "1.8.0" gives 8, "21.0.1" gives 21, and an empty
    /// string gives 0.
    /// </summary>
    static int JavaMajor(string version)
    {
        if (string.IsNullOrEmpty(version)) return 0;
        if (version.StartsWith("1."))
        {
            string[] parts = version.Split('.');
            return parts.Length > 1 ? (int)Json.ToNum(parts[1]) : 0;
        }
        string[] parts2 = version.Split('.');
        return (int)Json.ToNum(parts2[0]);
    }

    /// <summary>
    /// Returns the cached choice while its file still exists. Otherwise it picks the first
    /// candidate with major version 17 or higher, which is the highest available because the list
    /// is sorted. Failing that it takes the first candidate of any version, and with no candidates
    /// it returns an empty string. The choice and its version are stored in the static cache.
    /// </summary>
    static string FindJava()
    {
        if (javaCachePath.Length > 0 && File.Exists(javaCachePath)) return javaCachePath;
        var list = JavaCandidates();
        for (int i = 0; i < list.Count; i++)
        {
            if (JavaMajor(list[i][1]) >= 17)
            {
                javaCachePath = list[i][0];
                javaCacheVersion = list[i][1];
                return javaCachePath;
            }
        }
        if (list.Count > 0)
        {
            javaCachePath = list[0][0];
            javaCacheVersion = list[0][1];
            return javaCachePath;
        }
        return "";
    }

    /// <summary>
    /// Reports every Java candidate with its path, version text and major number, plus the current
    /// best choice and its version. force clears the cached list first so the disk is scanned
    /// again.
    /// </summary>
    void DoJavaList(string id, bool force)
    {
        if (force) javaCandidates = null;
        var list = JavaCandidates();
        var sb = new StringBuilder();
        sb.Append(Head(id, "java") + ",\"list\":[");
        for (int i = 0; i < list.Count; i++)
        {
            if (i > 0) sb.Append(",");
            sb.Append("{\"path\":" + Json.Q(list[i][0]) + ",\"version\":" + Json.Q(list[i][1]) + ",\"major\":" + JavaMajor(list[i][1]) + "}");
        }
        sb.Append("],\"best\":" + Json.Q(FindJava()) + ",\"bestVersion\":" + Json.Q(javaCacheVersion) + "}");
        SendRaw(sb.ToString());
    }

    // ---------------------------------------------------------------- IP / 系统

    void DoIp(string id)
    {
        // Finds the public IP address through two public lookup services in turn. The first must
        // return JSON with an ip field. The second returns plain text, which is accepted only if
        // it has the dotted shape of four groups of 1–3 digits. If both fail, the page gets an
        // "ip" error asking for manual entry.
        try
        {
            int st;
            string ip = "";
            try
            {
                string body = HttpText("https://api.ipify.org?format=json", out st);
                var d = Json.ParseObject(body);
                ip = Json.S(d, "ip");
            }
            catch { }
            if (ip.Length == 0)
            {
                try
                {
                    string body = HttpText("https://ifconfig.me/ip", out st);
                    body = body.Trim();
                    if (Regex.IsMatch(body, @"^\d{1,3}(\.\d{1,3}){3}$")) ip = body;
                }
                catch { }
            }
            if (ip.Length == 0) throw new Exception("无法自动获取公网 IP，请手动填写");
            SendRaw(Head(id, "ip") + ",\"ip\":" + Json.Q(ip) + "}");
        }
        catch (Exception e) { SendError(id, e.Message, "ip"); }
    }

    /// <summary>
    /// Reports free and total space on the drive holding the app directory, plus the Java path
    /// FindJava picks. Errors reading the drive leave both sizes at 0. javaVersion comes from the
    /// static cache that FindJava fills.
    /// </summary>
    void DoSys(string id)
    {
        string root = Path.GetPathRoot(Path.GetFullPath(baseDir));
        long free = 0, total = 0;
        try
        {
            var di = new DriveInfo(root);
            free = di.AvailableFreeSpace;
            total = di.TotalSize;
        }
        catch { }
        string java = FindJava();
        if (java.Length > 0) JavaVersion(java);
        SendRaw(Head(id, "sys") + ",\"base\":" + Json.Q(baseDir) + ",\"free\":" + free + ",\"total\":" + total + ",\"java\":" + Json.Q(java) + ",\"javaVersion\":" + Json.Q(javaCacheVersion) + "}");
    }

    /// <summary>
    /// Downloads a Java 21 runtime archive to cache\jre21.zip and unpacks it into runtime\java\21,
    /// replacing any earlier copy. Progress uses a fixed 60 MB estimate as total because the size
    /// is not known in advance. Afterwards the Java caches are cleared, so the next search rescans
    /// and finds the new runtime under runtime\java. The done event carries the first java.exe
    /// found and its version, or empty strings.
    /// </summary>
    void DoJavaInstall(string id)
    {
        cancelRequested = false;
        cancelId = id;
        try
        {
            string rtdir = Path.Combine(Path.Combine(baseDir, "runtime"), "java");
            string dest = Path.Combine(rtdir, "21");
            string cacheDir = Path.Combine(baseDir, "cache");
            Directory.CreateDirectory(rtdir);
            Directory.CreateDirectory(cacheDir);
            string zipPath = Path.Combine(cacheDir, "jre21.zip");
            // Adoptium 官方构建
            string url = "https://api.adoptium.net/v3/binary/latest/21/ga/windows/x64/jre/hotspot/normal/eclipse";
            EvtStage(id, "java", "下载 Java 21 运行时");
            long got = 0;
            long total = 60L * 1024 * 1024;
            // No hash is given and the archive has a fixed name, so an existing jre21.zip is
            // reused as it is.
            DownloadFile(id, "java", Mirrors(url), zipPath, "", ref got, total);
            EvtStage(id, "java", "解压 Java 运行时");
            // 清理旧版本
            if (Directory.Exists(dest))
            {
                try { Directory.Delete(dest, true); } catch { }
            }
            Directory.CreateDirectory(dest);
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                // JRE 包内有一层版本目录，解压时去掉这一层
                int done = 0, count = zip.Entries.Count;
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string full = e.FullName.Replace('\\', '/');
                    // Strips the first path segment of each entry, so "X/bin/java.exe" unpacks to
                    // dest\bin\java.exe. Entries not inside a folder keep their name. SafeCombine
                    // drops any entry that would land outside dest.
                    int slash = full.IndexOf('/');
                    string rel = slash >= 0 ? full.Substring(slash + 1) : full;
                    if (rel.Length == 0 || rel.EndsWith("/")) continue;
                    string target = SafeCombine(dest, rel);
                    if (target == null) continue;
                    string d = Path.GetDirectoryName(target);
                    if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                    e.ExtractToFile(target, true);
                    done++;
                    if (done % 40 == 0) EvtProgress(id, "java", done, count, false);
                }
            }
            javaCandidates = null;
            javaCachePath = "";
            string found = "";
            string[] exes = Directory.GetFiles(dest, "java.exe", SearchOption.AllDirectories);
            if (exes.Length > 0) found = exes[0];
            SendRaw(Head(id, "done") + ",\"java\":" + Json.Q(found) + ",\"version\":" + Json.Q(JavaVersion(found)) + "}");
        }
        catch (Exception e) { SendError(id, e.Message, "java"); }
        finally { cancelId = ""; }
    }

    // ---------------------------------------------------------------- 管理功能

    static long DirSize(string path)
    {
        // Sums the sizes of all files below path, and a missing folder gives 0. A file whose size
        // cannot be read is skipped. An error while listing the tree returns the sum so far, which
        // is 0.
        long size = 0;
        try
        {
            if (!Directory.Exists(path)) return 0;
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                try { size += new FileInfo(files[i]).Length; } catch { }
            }
        }
        catch { }
        return size;
    }

    /// <summary>
    /// Reports disk use by category. Every folder named "world" at any depth under instances counts
    /// as world data, and that amount is taken out of the instances total so the two do not
    /// overlap. For example, 5 GB of instances holding 2 GB of worlds reports packs 3 GB and world
    /// 2 GB. app counts only files directly in the app directory, and java covers the whole runtime
    /// folder.
    /// </summary>
    void DoUsage(string id)
    {
        string instRoot = Path.Combine(baseDir, "instances");
        // 世界存档单独统计（实例下的 world 目录），便于用户了解哪些是存档
        long worldSize = 0;
        try
        {
            if (Directory.Exists(instRoot))
            {
                string[] worlds = Directory.GetDirectories(instRoot, "world", SearchOption.AllDirectories);
                for (int i = 0; i < worlds.Length; i++) worldSize += DirSize(worlds[i]);
            }
        }
        catch { }
        long instSize = DirSize(instRoot);
        if (instSize > worldSize) instSize -= worldSize; else instSize = 0;

        long appSize = 0;
        try
        {
            string[] files = Directory.GetFiles(baseDir, "*.*", SearchOption.TopDirectoryOnly);
            for (int i = 0; i < files.Length; i++)
            {
                try { appSize += new FileInfo(files[i]).Length; } catch { }
            }
        }
        catch { }

        SendRaw(Head(id, "usage")
            + ",\"app\":" + appSize
            + ",\"packs\":" + instSize
            + ",\"world\":" + worldSize
            + ",\"cache\":" + DirSize(Path.Combine(baseDir, "cache"))
            + ",\"java\":" + DirSize(Path.Combine(baseDir, "runtime"))
            + "}");
    }

    /// <summary>
    /// Copies a folder tree recursively, creating dest and overwriting files with the same name.
    /// </summary>
    static void CopyDir(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        string[] files = Directory.GetFiles(src);
        for (int i = 0; i < files.Length; i++)
            File.Copy(files[i], Path.Combine(dest, Path.GetFileName(files[i])), true);
        string[] dirs = Directory.GetDirectories(src);
        for (int i = 0; i < dirs.Length; i++)
            CopyDir(dirs[i], Path.Combine(dest, Path.GetFileName(dirs[i])));
    }

    /// <summary>
    /// Copies the instance's world folder into backups\world-&lt;stamp&gt; inside the same
    /// instance. The stamp is local time as year, month, day, then hour, minute and second.
    /// </summary>
    void DoBackup(string id, Dictionary<string, object> msg)
    {
        try
        {
            string slug = SafeName(Json.S(msg, "slug"));
            string inst = Path.Combine(Path.Combine(baseDir, "instances"), slug);
            string world = Path.Combine(inst, "world");
            if (!Directory.Exists(world))
            {
                SendError(id, "找不到 world 存档目录", "noworld");
                return;
            }
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string dest = Path.Combine(Path.Combine(inst, "backups"), "world-" + stamp);
            CopyDir(world, dest);
            SendRaw(Head(id, "ok") + ",\"dir\":" + Json.Q(dest) + "}");
        }
        catch (Exception e) { SendError(id, e.Message, "backup"); }
    }

    /// <summary>
    /// Opens a folder in Explorer, defaulting to the instances folder when no path is given. A
    /// missing folder is created first so Explorer has something to show, and the path is quoted so
    /// spaces survive.
    /// </summary>
    void DoOpenDir(string id, string path)
    {
        string target = path;
        if (string.IsNullOrEmpty(target)) target = Path.Combine(baseDir, "instances");
        try
        {
            if (!Directory.Exists(target)) Directory.CreateDirectory(target);
            Process.Start("explorer.exe", "\"" + target + "\"");
            SendRaw(Head(id, "ok") + "}");
        }
        catch (Exception e) { SendError(id, e.Message, "open"); }
    }

    /// <summary>
    /// Deletes every file under the cache folder and reports the bytes counted. Each file's length
    /// is added before its delete, and an error on one file does not stop the rest. Folders are
    /// left in place.
    /// </summary>
    void DoCleanCache(string id)
    {
        try
        {
            string cacheDir = Path.Combine(baseDir, "cache");
            long freed = 0;
            if (Directory.Exists(cacheDir))
            {
                string[] files = Directory.GetFiles(cacheDir, "*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    try { freed += new FileInfo(files[i]).Length; File.Delete(files[i]); } catch { }
                }
            }
            SendRaw(Head(id, "ok") + ",\"freed\":" + freed + "}");
        }
        catch (Exception e) { SendError(id, e.Message, "cache"); }
    }

    /// <summary>
    /// Called on a worker thread, so the dialog is shown on the UI thread through BeginInvoke, as
    /// WinForms dialogs require. BeginInvoke returns at once, and the result arrives later as a
    /// "picked" event. Cancelling the dialog sends an empty path.
    /// </summary>
    void DoPick(string id)
    {
        Action act = delegate
        {
            try
            {
                using (var d = new OpenFileDialog())
                {
                    d.Title = "选择整合包（.mrpack）";
                    d.Filter = "Modrinth 整合包 (*.mrpack)|*.mrpack|压缩包 (*.zip)|*.zip";
                    if (d.ShowDialog(this) == DialogResult.OK)
                        SendRaw(Head(id, "picked") + ",\"path\":" + Json.Q(d.FileName) + "}");
                    else
                        SendRaw(Head(id, "picked") + ",\"path\":\"\"}");
                }
            }
            catch (Exception e) { SendError(id, e.Message, "pick"); }
        };
        if (InvokeRequired) { BeginInvoke(act); return; }
        act();
    }

    // ---------------------------------------------------------------- TALMEVIO 账号

    string AccountPath { get { return Path.Combine(baseDir, "userdata", "account.json"); } }

    static string ApiBase(string raw)
    {
        string s = (raw ?? "").Trim();
        while (s.EndsWith("/")) s = s.Substring(0, s.Length - 1);
        if (s.Length == 0) return "";
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return s;
        return "https://" + s;
    }

    /// <summary>
    /// Sends one JSON request with an optional bearer token and returns the response body. Unlike
    /// HttpText it uses no mirrors, and error responses do not throw: their status and body are
    /// returned so callers can read the server's message. It throws only when no response arrives
    /// at all.
    /// </summary>
    static string HttpJson(string method, string url, string body, string token, out int status)
    {
        var req = (HttpWebRequest)WebRequest.Create(url);
        req.Method = method;
        req.UserAgent = UA;
        req.Timeout = 20000;
        req.ReadWriteTimeout = 30000;
        req.ContentType = "application/json; charset=utf-8";
        req.Accept = "application/json";
        req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
        if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
        if (body != null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            req.ContentLength = data.Length;
            using (var s = req.GetRequestStream()) s.Write(data, 0, data.Length);
        }
        try
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                status = (int)resp.StatusCode;
                using (var s = resp.GetResponseStream())
                using (var r = new StreamReader(s, Encoding.UTF8))
                    return r.ReadToEnd();
            }
        }
        catch (WebException we)
        {
            var r = we.Response as HttpWebResponse;
            status = r != null ? (int)r.StatusCode : 0;
            if (r == null) throw;
            using (var s = r.GetResponseStream())
            using (var rd = new StreamReader(s, Encoding.UTF8))
                return rd.ReadToEnd();
        }
    }

    Dictionary<string, object> ReadAccount()
    {
        try
        {
            if (!File.Exists(AccountPath)) return null;
            return Json.ParseObject(File.ReadAllText(AccountPath, Encoding.UTF8));
        }
        catch { return null; }
    }

    /// <summary>
    /// Saves the account as userdata\account.json, UTF-8 without BOM, with savedAt in milliseconds
    /// since the Unix epoch. Write errors are swallowed, so callers report success whether or not
    /// the file was written.
    /// </summary>
    void WriteAccount(string server, string token, string email, string nickname, string avatar)
    {
        try
        {
            string dir = Path.GetDirectoryName(AccountPath);
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            long now = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
            string json = "{\"server\":" + Json.Q(server) + ",\"token\":" + Json.Q(token) +
                ",\"email\":" + Json.Q(email) + ",\"nickname\":" + Json.Q(nickname) +
                ",\"avatar\":" + Json.Q(avatar) + ",\"savedAt\":" + now + "}";
            File.WriteAllText(AccountPath, json, new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>
    /// Sends the saved account to the page. logged is true whenever an email is stored, whether the
    /// account is local or remote. A missing or unreadable file gives empty fields.
    /// </summary>
    void DoAccountLoad(string id)
    {
        var a = ReadAccount();
        string server = a != null ? Json.S(a, "server") : "";
        string token = a != null ? Json.S(a, "token") : "";
        string email = a != null ? Json.S(a, "email") : "";
        string nick = a != null ? Json.S(a, "nickname") : "";
        string avatar = a != null ? Json.S(a, "avatar") : "";
        SendRaw(Head(id, "account") + ",\"op\":\"load\",\"logged\":" + (email.Length > 0 ? "true" : "false")
            + ",\"server\":" + Json.Q(server) + ",\"token\":" + Json.Q(token)
            + ",\"email\":" + Json.Q(email) + ",\"nickname\":" + Json.Q(nick)
            + ",\"avatar\":" + Json.Q(avatar) + "}");
    }

    void DoAccountSave(string id, Dictionary<string, object> msg)
    {
        WriteAccount(ApiBase(Json.S(msg, "server")), Json.S(msg, "token"),
            Json.S(msg, "email"), Json.S(msg, "nickname"), Json.S(msg, "avatar"));
        SendRaw(Head(id, "account") + ",\"op\":\"save\",\"ok\":true}");
    }

    void DoAccountClear(string id)
    {
        try { if (File.Exists(AccountPath)) File.Delete(AccountPath); } catch { }
        SendRaw(Head(id, "account") + ",\"op\":\"clear\",\"ok\":true}");
    }

    /// <summary>
    /// Signs in or registers against the account server, or creates a local-only account when no
    /// server is set. The email is trimmed and lowercased and needs text on both sides of its first
    /// "@". The password needs at least 6 characters. An empty nickname becomes the part before
    /// "@", so "user@host" gives "user". Local mode stores the token "local", which the update,
    /// push and pull handlers use to skip the server.
    /// </summary>
    void DoAccountLogin(string id, Dictionary<string, object> msg, bool register)
    {
        string server = ApiBase(Json.S(msg, "server"));
        string email = Json.S(msg, "email").Trim().ToLowerInvariant();
        string password = Json.S(msg, "password");
        string nick = Json.S(msg, "nickname").Trim();
        int at = email.IndexOf('@');
        if (at < 1 || at == email.Length - 1) { SendError(id, "请输入有效的邮箱地址", "auth"); return; }
        if (password.Length < 6) { SendError(id, "密码至少 6 位", "auth"); return; }
        if (nick.Length == 0) nick = email.Substring(0, at);
        if (server.Length == 0)
        {
            // 未配置账号服务器：仅本机账号
            WriteAccount("", "local", email, nick, "");
            SendAccount(id, "local", "", "local", email, nick, "", register ? "已创建本机账号" : "已登录（本机模式）");
            return;
        }
        string url = server + (register ? "/api/auth/register" : "/api/auth/login");
        string body = "{\"email\":" + Json.Q(email) + ",\"password\":" + Json.Q(password);
        if (register) body += ",\"nickname\":" + Json.Q(nick);
        body += "}";
        int st;
        string resp;
        try { resp = HttpJson("POST", url, body, "", out st); }
        catch (Exception e) { SendError(id, "无法连接账号服务器：" + e.Message, "offline"); return; }
        Dictionary<string, object> d = null;
        try { d = Json.ParseObject(resp); } catch { }
        // The error text is read from the message field, then the error field. Status 0, 404, 405,
        // 501, 502 and 503 are reported with the code "offline"; other failures, such as 401, use
        // "auth".
        if (st < 200 || st >= 300)
        {
            string msgText = "";
            if (d != null) { msgText = Json.S(d, "message"); if (msgText.Length == 0) msgText = Json.S(d, "error"); }
            if (msgText.Length == 0) msgText = "账号服务器返回 " + st;
            bool netFail = st == 0 || st == 404 || st == 405 || st == 501 || st == 502 || st == 503;
            SendError(id, msgText, netFail ? "offline" : "auth");
            return;
        }
        // 兼容几种常见返回结构
        string token = d != null ? Json.S(d, "token") : "";
        // The token is looked for as token, then access_token, then data.token. The user object is
        // looked for as user, then data.user, then data itself. A missing email or nickname falls
        // back to the values sent, and the email is stored lowercased.
        if (token.Length == 0 && d != null) token = Json.S(d, "access_token");
        var sub = d != null ? Json.O(d, "data") : null;
        if (token.Length == 0 && sub != null) token = Json.S(sub, "token");
        var user = d != null ? Json.O(d, "user") : null;
        if (user == null && sub != null) user = Json.O(sub, "user");
        if (user == null) user = sub;
        string gotEmail = user != null ? Json.S(user, "email") : "";
        if (gotEmail.Length == 0) gotEmail = email;
        string gotNick = user != null ? Json.S(user, "nickname") : "";
        if (gotNick.Length == 0) gotNick = nick;
        string gotAvatar = user != null ? Json.S(user, "avatar") : "";
        WriteAccount(server, token, gotEmail.ToLowerInvariant(), gotNick, gotAvatar);
        SendAccount(id, "remote", server, token, gotEmail.ToLowerInvariant(), gotNick, gotAvatar, register ? "注册成功" : "登录成功");
    }

    void SendAccount(string id, string mode, string server, string token, string email,
        string nickname, string avatar, string note)
    {
        SendRaw(Head(id, "account") + ",\"op\":\"login\",\"mode\":" + Json.Q(mode)
            + ",\"server\":" + Json.Q(server) + ",\"token\":" + Json.Q(token)
            + ",\"email\":" + Json.Q(email) + ",\"nickname\":" + Json.Q(nickname)
            + ",\"avatar\":" + Json.Q(avatar) + ",\"msg\":" + Json.Q(note) + "}");
    }

    /// <summary>
    /// The nickname must be 1 to 20 characters after trimming, counted in UTF-16 units. For a
    /// remote account it sends a PATCH to the server, and only the note reflects the outcome. The
    /// local account file is written either way, so a failed sync still reports ok true.
    /// </summary>
    void DoAccountUpdate(string id, Dictionary<string, object> msg)
    {
        string server = ApiBase(Json.S(msg, "server"));
        string token = Json.S(msg, "token");
        string email = Json.S(msg, "email");
        string nick = Json.S(msg, "nickname").Trim();
        string avatar = Json.S(msg, "avatar");
        if (nick.Length == 0) { SendError(id, "昵称不能为空", "auth"); return; }
        if (nick.Length > 20) { SendError(id, "昵称最多 20 个字", "auth"); return; }
        string note = "已保存";
        if (server.Length > 0 && token.Length > 0 && token != "local")
        {
            var body = "{\"nickname\":" + Json.Q(nick) + ",\"avatar\":" + Json.Q(avatar) + "}";
            int st;
            try
            {
                HttpJson("PATCH", server + "/api/auth/me", body, token, out st);
                note = (st >= 200 && st < 300) ? "已同步到账号" : "已保存到本机，云端返回 " + st;
            }
            catch (Exception e) { note = "已保存到本机，云端不可用：" + e.Message; }
        }
        WriteAccount(server, token, email, nick, avatar);
        SendRaw(Head(id, "account") + ",\"op\":\"update\",\"ok\":true,\"server\":" + Json.Q(server) + ",\"token\":" + Json.Q(token)
            + ",\"email\":" + Json.Q(email) + ",\"nickname\":" + Json.Q(nick) + ",\"avatar\":" + Json.Q(avatar)
            + ",\"msg\":" + Json.Q(note) + "}");
    }

    /// <summary>
    /// Uploads the page's state text. Local accounts, or a missing server or token, save it to
    /// account-state.json instead. The text is inserted unquoted as the value of data in the
    /// request body, so it must already be valid JSON.
    /// </summary>
    void DoAccountPush(string id, Dictionary<string, object> msg)
    {
        string server = ApiBase(Json.S(msg, "server"));
        string token = Json.S(msg, "token");
        string data = Json.S(msg, "data");
        if (data.Length == 0) { SendError(id, "没有可同步的数据", "sync"); return; }
        if (server.Length == 0 || token.Length == 0 || token == "local")
        {
            try
            {
                string d = Path.GetDirectoryName(AccountStatePath);
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                File.WriteAllText(AccountStatePath, data, new UTF8Encoding(false));
            }
            catch { }
            SendRaw(Head(id, "sync") + ",\"op\":\"push\",\"mode\":\"local\",\"ok\":true}");
            return;
        }
        int st;
        try { HttpJson("PUT", server + "/api/user/state", "{\"data\":" + data + "}", token, out st); }
        catch (Exception e) { SendError(id, "同步失败：" + e.Message, "net"); return; }
        if (st < 200 || st >= 300) SendError(id, "同步失败：账号服务器返回 " + st, "sync");
        else SendRaw(Head(id, "sync") + ",\"op\":\"push\",\"mode\":\"remote\",\"ok\":true}");
    }

    string AccountStatePath { get { return Path.Combine(Path.Combine(baseDir, "userdata"), "account-state.json"); } }

    /// <summary>
    /// Returns the saved state: from account-state.json for local accounts, or from the server
    /// otherwise. The local path always reports status 200, with an empty body when the file is
    /// missing. A non-2xx server answer becomes a "sync" error.
    /// </summary>
    void DoAccountPull(string id, Dictionary<string, object> msg)
    {
        string server = ApiBase(Json.S(msg, "server"));
        string token = Json.S(msg, "token");
        if (server.Length == 0 || token.Length == 0 || token == "local")
        {
            string raw = "";
            try { if (File.Exists(AccountStatePath)) raw = File.ReadAllText(AccountStatePath, Encoding.UTF8); } catch { }
            SendRaw(Head(id, "sync") + ",\"op\":\"pull\",\"mode\":\"local\",\"status\":200,\"body\":" + Json.Q(raw) + "}");
            return;
        }
        int st;
        string body;
        try { body = HttpJson("GET", server + "/api/user/state", null, token, out st); }
        catch (Exception e) { SendError(id, "恢复失败：" + e.Message, "net"); return; }
        if (st < 200 || st >= 300) SendError(id, "恢复失败：账号服务器返回 " + st, "sync");
        else SendRaw(Head(id, "sync") + ",\"op\":\"pull\",\"mode\":\"remote\",\"status\":" + st + ",\"body\":" + Json.Q(body) + "}");
    }

    /// <summary>
    /// Checks for a newer app version at the configured server. If the API route answers 404 or
    /// 405, a static version.json at the server root is tried instead. The body of whichever
    /// answers with a 2xx status is passed to the page unparsed.
    /// </summary>
    void DoAppUpdate(string id, Dictionary<string, object> msg)
    {
        string server = ApiBase(Json.S(msg, "server"));
        if (server.Length == 0) { SendError(id, "未配置更新服务器", "update"); return; }
        int st;
        string body;
        try { body = HttpJson("GET", server + "/api/app/latest", null, "", out st); }
        catch (Exception e) { SendError(id, "检查更新失败：" + e.Message, "net"); return; }
        if (st == 404 || st == 405)
        {
            try { body = HttpJson("GET", server + "/version.json", null, "", out st); }
            catch (Exception e) { SendError(id, "检查更新失败：" + e.Message, "net"); return; }
        }
        if (st < 200 || st >= 300) SendError(id, "检查更新失败：" + st, "update");
        else SendRaw(Head(id, "update") + ",\"body\":" + Json.Q(body) + "}");
    }

    // 用系统默认浏览器打开链接
    void DoOpenUrl(string id, string url)
    {
        try
        {
            if (url.Length == 0) { SendError(id, "地址为空", "open"); return; }
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) { SendError(id, "只允许打开 http/https 地址", "open"); return; }
            var psi = new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(psi);
            SendRaw(Head(id, "ok") + ",\"opened\":true}");
        }
        catch (Exception e) { SendError(id, e.Message, "open"); }
    }

    // 选择头像图片：裁剪成 192×192 的 PNG base64，页面直接用作头像
    void DoPickImage(string id)
    {
        // Like DoPick, the dialog and drawing run on the UI thread. Cancelling sends empty data.
        try
        {
            Action act = delegate
            {
                try
                {
                    using (var d = new OpenFileDialog())
                    {
                        d.Title = "选择头像图片";
                        d.Filter = "图片 (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp";
                        if (d.ShowDialog(this) != DialogResult.OK)
                        {
                            SendRaw(Head(id, "image") + ",\"data\":\"\"}");
                            return;
                        }
                        using (var img = Image.FromFile(d.FileName))
                        {
                            int size = 192;
                            using (var bmp = new Bitmap(size, size))
                            {
                                using (var g = Graphics.FromImage(bmp))
                                {
                                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                    // Scales to cover: the larger of the two ratios makes the
                                    // shorter side fit exactly, and the centred overflow is
                                    // cropped. For example, a 400×300 image gives scale max(0.48,
                                    // 0.64) = 0.64, so it is drawn at 256×192 from x = -32,
                                    // cutting 32 pixels from each side.
                                    double scale = Math.Max((double)size / img.Width, (double)size / img.Height);
                                    int w = (int)Math.Round(img.Width * scale), h = (int)Math.Round(img.Height * scale);
                                    g.DrawImage(img, (size - w) / 2, (size - h) / 2, w, h);
                                }
                                using (var ms = new MemoryStream())
                                {
                                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                                    string b64 = Convert.ToBase64String(ms.ToArray());
                                    SendRaw(Head(id, "image") + ",\"data\":" + Json.Q("data:image/png;base64," + b64) + "}");
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { SendError(id, e.Message, "image"); }
            };
            if (InvokeRequired) { BeginInvoke(act); return; }
            act();
        }
        catch (Exception e) { SendError(id, e.Message, "image"); }
    }

    /// <summary>
    /// Starts a manual window drag requested by the page: records where the cursor and window began
    /// and starts the polling timer. It is ignored while maximized, so a maximized window is never
    /// moved.
    /// </summary>
    void StartDrag()
    {
        if (WindowState == FormWindowState.Maximized) return;
        dragging = true;
        GetCursorPos(out cursorStart);
        formStart = Location;
        dragTimer.Start();
    }

    void StopDrag()
    {
        dragging = false;
        dragTimer.Stop();
    }

    /// <summary>
    /// Moves the window by the cursor's travel since StartDrag, using screen coordinates. It ends
    /// the drag itself once the button is no longer held, so a drag cannot outlast the press even
    /// without a dragend message. For example, a start at cursor (500, 300) with the form at (100,
    /// 50), followed by a cursor at (520, 310), moves the form to (120, 60).
    /// </summary>
    void DragTick(object sender, EventArgs e)
    {
        if (!dragging) return;
        if ((GetAsyncKeyState(0x01) & 0x8000) == 0) { StopDrag(); return; }
        Point p;
        GetCursorPos(out p);
        Location = new Point(formStart.X + (p.X - cursorStart.X), formStart.Y + (p.Y - cursorStart.Y));
    }

    /// <summary>
    /// Lets the default handler answer the hit test first, then overrides the result within 6
    /// pixels of the client edges so the borderless window can be resized from its sides and
    /// corners. Corners are tested first so they win over edges, and elsewhere the default answer
    /// stands.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
        base.WndProc(ref m);
        if (m.Msg == WM_NCHITTEST)
        {
            Point p = PointToClient(Cursor.Position);
            int b = 6, w = ClientSize.Width, h = ClientSize.Height;
            bool l = p.X <= b, r = p.X >= w - b, t = p.Y <= b, bo = p.Y >= h - b;
            if (t && l) m.Result = (IntPtr)13;      // top-left
            else if (t && r) m.Result = (IntPtr)14; // top-right
            else if (bo && l) m.Result = (IntPtr)16; // bottom-left
            else if (bo && r) m.Result = (IntPtr)17; // bottom-right
            else if (l) m.Result = (IntPtr)10;       // left
            else if (r) m.Result = (IntPtr)11;       // right
            else if (t) m.Result = (IntPtr)12;       // top
            else if (bo) m.Result = (IntPtr)15;      // bottom
        }
    }

    /// <summary>
    /// The window handle exists from here on, so ApplyRound can use Handle.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        ApplyRound();
    }

    /// <summary>
    /// Asks DWM for rounded corners first and stops if that call returns 0. If the call fails or
    /// throws, it clips the window to a rounded rectangle with 18-pixel corner ellipses, sized one
    /// pixel past Width and Height, and disposes the previous region.
    /// </summary>
    void ApplyRound()
    {
        // Windows 11 原生圆角；旧系统用整窗区域裁圆角
        try
        {
            int pref = 2; // DWMWCP_ROUND
            if (DwmSetWindowAttribute(Handle, 33, ref pref, 4) == 0) return;
        }
        catch { }
        try
        {
            IntPtr rgn = CreateRoundRectRgn(0, 0, Width + 1, Height + 1, 18, 18);
            Region old = Region;
            Region = Region.FromHrgn(rgn);
            DeleteObject(rgn);
            if (old != null) old.Dispose();
        }
        catch { }
    }

}
