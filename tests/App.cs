using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The built program as its users start it: mono under the display of xvfb-run, from a copy of its
// output folder, with the stand-in hosts (stubs/Services) on a data folder of its own. Commands are
// posted as the page posts them and answers read by id from the stand-in renderer's bridge.
public sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
    public static readonly string ServicesOut = Path.Combine(Root, "stubs", "Services", "bin", Config, "net10.0");

    public readonly string Dir, Data, Mirror;
    readonly string temp;
    readonly int bridge;
    readonly Process program, services;
    readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    readonly List<JsonNode> answers = new List<JsonNode>();
    int next;

    public App()
    {
        temp = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Dir = Path.Combine(temp, "app");
        Data = Path.Combine(temp, "data");
        Copy(Path.Combine(Root, "src", "bin", Config, "net48"), Dir);
        Directory.CreateDirectory(Path.Combine(Data, "mc"));
        File.Copy(Path.Combine(ServicesOut, "minecraft.jar"), Path.Combine(Data, "mc", "1.21.1.jar"));

        int port = FreePort();
        Mirror = "http://127.0.0.1:" + port;
        services = Start("dotnet", $"\"{Path.Combine(ServicesOut, "Services.dll")}\" {port} \"{Data}\" \"{Path.Combine(Root, "stubs", "java")}\"", Data, null);
        bridge = FreePort();
        program = Start("mono", "ServerLauncher.exe", Dir, new Dictionary<string, string>
        {
            ["WEBVIEW2_STUB_PORT"] = bridge.ToString(),
            ["WEBVIEW2_STUB_BROWSER"] = "",
            ["SERVER_MIRROR"] = Mirror,
            ["JAVA_HOME"] = Path.Combine(Root, "stubs", "java"),
            ["PATH"] = Path.Combine(Root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"),
            ["BROWSER"] = "true",
            ["MONO_IOMAP"] = "all"
        });
        for (int i = 0; i < 300 && !Ready(); i++) Thread.Sleep(100);
        new Thread(Poll) { IsBackground = true }.Start();
    }

    // Both listeners answer: the stand-in hosts' and the renderer's.
    bool Ready()
    {
        try
        {
            http.GetAsync(Mirror + "/version.json").Wait();
            return http.GetAsync("http://127.0.0.1:" + bridge + "/app.html").Result.IsSuccessStatusCode;
        }
        catch (Exception) { return false; }
    }

    public bool Exited(int ms) { return program.WaitForExit(ms); }

    // Posts a message as the page's chrome.webview.postMessage does: a string as it is, anything else as JSON.
    public void PostRaw(string message, bool isString)
    {
        var body = new StringContent(message, Encoding.UTF8);
        http.PostAsync("http://127.0.0.1:" + bridge + "/__webview/post" + (isString ? "?string" : ""), body).Result.EnsureSuccessStatusCode();
    }

    // Sends a command with a fresh id; fields is an anonymous object. Returns the id.
    public string Send(string cmd, object fields = null)
    {
        var o = JsonSerializer.SerializeToNode(fields ?? new { }).AsObject();
        string id = "t" + Interlocked.Increment(ref next);
        o["id"] = id;
        o["cmd"] = cmd;
        PostRaw(o.ToJsonString(), false);
        return id;
    }

    // The first answer to id whose ev is one of evs (default: any but stage, progress and log).
    public JsonNode Wait(string id, params string[] evs)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        lock (answers)
        {
            while (true)
            {
                var a = answers.FirstOrDefault(x => (string)x["id"] == id && (evs.Length > 0
                    ? evs.Contains((string)x["ev"]) : !new[] { "stage", "progress", "log" }.Contains((string)x["ev"])));
                if (a != null) return a;
                var left = end - DateTime.UtcNow;
                Assert.True(left > TimeSpan.Zero, "no answer " + string.Join("/", evs) + " to " + id + ": " + string.Join("\n", answers.Where(x => (string)x["id"] == id).Select(x => x.ToJsonString())));
                Monitor.Wait(answers, left);
            }
        }
    }

    public JsonNode Ask(string cmd, object fields = null) { return Wait(Send(cmd, fields)); }

    // Drops what came for id so far: the console's answers all share the id "srv".
    public void Forget(string id)
    {
        lock (answers) answers.RemoveAll(x => (string)x["id"] == id);
    }

    void Poll()
    {
        while (true)
        {
            try
            {
                var batch = JsonNode.Parse(http.GetStringAsync("http://127.0.0.1:" + bridge + "/__webview/poll").Result).AsArray();
                lock (answers)
                {
                    answers.AddRange(batch.Select(x => x.DeepClone()));
                    Monitor.PulseAll(answers);
                }
            }
            catch (Exception)
            {
                if (program.HasExited) return;
                Thread.Sleep(200);
            }
        }
    }

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Process Start(string file, string args, string dir, Dictionary<string, string> env)
    {
        var psi = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var kv in env ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        var p = Process.Start(psi);
        p.OutputDataReceived += (s, e) => { };
        p.ErrorDataReceived += (s, e) => { if (e.Data != null) Console.Error.WriteLine(file + ": " + e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    // The build's files only: what a run leaves in the folder (instances/, userdata/, …) stays behind.
    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
    }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(d.FullName, "stubs", "Services"))) d = d.Parent;
        return d.FullName;
    }

    public void Dispose()
    {
        foreach (var p in new[] { program, services })
            try { if (!p.HasExited) p.Kill(true); } catch (Exception) { }
        try { Directory.Delete(temp, true); } catch (Exception) { }
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<App> { }
