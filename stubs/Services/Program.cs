// Stand-in for the outside hosts that the program reaches: the Modrinth API and CDN, Mojang's version
// metadata, Paper's build API, Fabric's meta, the Forge and NeoForge maven, Adoptium, ipify and
// ifconfig.me (reached through the program's mirror setting as /HOST/PATH), and the account and
// update server (at its root). It listens on 127.0.0.1 and computes every answer from its data folder:
//   NAME.mrpack     a modpack, project id NAME, described from its modrinth.index.json
//   mc/VERSION.jar  the game server for VERSION, also served as its Paper, Fabric and loader installer jar
//   version.json    the update check's answer
// and zips the Java folder named on its command line as a JRE. Users live in memory.
// Usage: Services PORT DATA_FOLDER [JAVA_FOLDER]
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

class Services
{
    class User
    {
        public string Email, Password, Nickname, Avatar = "", State;
    }

    static string data, javaDir;
    static readonly Dictionary<string, User> users = new Dictionary<string, User>();
    static readonly Dictionary<string, User> tokens = new Dictionary<string, User>();

    static void Main(string[] args)
    {
        data = Path.GetFullPath(args[1]);
        javaDir = args.Length > 2 ? Path.GetFullPath(args[2]) : null;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
        listener.Start();
        Console.WriteLine("Services stand-in: http://127.0.0.1:" + args[0] + "/ data " + data);
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Serve(ctx));
        }
    }

    static void Serve(HttpListenerContext ctx)
    {
        try
        {
            string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/');
            int slash = path.IndexOf('/');
            string host = slash < 0 ? path : path.Substring(0, slash);
            string rest = slash < 0 ? "" : path.Substring(slash + 1);
            string me = "http://" + ctx.Request.Url.Authority;
            if (!Route(ctx, host, rest, me)) Send(ctx, 404, new JsonObject { ["error"] = "not found" });
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            try { ctx.Response.StatusCode = 500; } catch { }
        }
        try { ctx.Response.Close(); } catch { }
    }

    static bool Route(HttpListenerContext ctx, string host, string rest, string me)
    {
        string method = ctx.Request.HttpMethod;
        string[] p = rest.Split('/');
        string remote = ctx.Request.RemoteEndPoint.Address.ToString();
        switch (host)
        {
            case "api.modrinth.com":
                // Offset, limit and facets are ignored, and every pack whose name or id contains
                // the query comes back in one page, unlike Modrinth, which pages its results.
                if (rest == "v2/search") return Search(ctx, ctx.Request.QueryString["query"] ?? "");
                // Each pack has exactly one version here, its current file, whereas Modrinth lists
                // a project's whole version history.
                if (p.Length == 4 && p[0] == "v2" && p[1] == "project" && p[3] == "version") return Versions(ctx, p[2], me);
                return false;
            case "cdn.modrinth.com":
                return SendFile(ctx, InData(rest));
            case "piston-meta.mojang.com":
                if (rest == "mc/game/version_manifest_v2.json") return Manifest(ctx, me);
                if (p.Length == 3 && p[0] == "v1" && p[1] == "packages" && p[2].EndsWith(".json")) return GameVersion(ctx, p[2].Substring(0, p[2].Length - 5), me);
                return false;
            case "fill.papermc.io":
                if (p.Length == 6 && rest.StartsWith("v3/projects/paper/versions/") && p[5] == "builds") return PaperBuilds(ctx, p[4], me);
                return false;
            case "meta.fabricmc.net":
                // The loader and installer versions in the path are ignored, and the plain game
                // server jar is sent instead of Fabric's server launcher jar.
                if (p.Length == 7 && rest.StartsWith("v2/versions/loader/") && rest.EndsWith("/server/jar")) return SendFile(ctx, GameJar(p[3]));
                return false;
            case "maven.minecraftforge.net":
                // net/minecraftforge/forge/MC-VER/forge-MC-VER-installer.jar
                if (p.Length == 5 && rest.StartsWith("net/minecraftforge/forge/") && p[4] == "forge-" + p[3] + "-installer.jar")
                    return SendFile(ctx, GameJar(p[3].Split('-')[0]));
                return false;
            case "maven.neoforged.net":
                // releases/net/neoforged/neoforge/VER/neoforge-VER-installer.jar; NeoForge 21.1.x is for game 1.21.1, 20.4.x for 1.20.4
                if (p.Length == 6 && rest.StartsWith("releases/net/neoforged/neoforge/") && p[5] == "neoforge-" + p[4] + "-installer.jar")
                {
                    string[] v = p[4].Split('.');
                    // Following the same mapping, NeoForge 21.0.x gives game version 1.21.
                    return v.Length > 1 && SendFile(ctx, GameJar("1." + v[0] + (v[1] == "0" ? "" : "." + v[1])));
                }
                return false;
            case "api.adoptium.net":
                // Only the feature version is used. Operating system, architecture and image type
                // in the path are ignored, and the same folder is zipped for every request.
                if (p.Length > 4 && rest.StartsWith("v3/binary/latest/") && javaDir != null && Directory.Exists(javaDir)) return JavaZip(ctx, p[3]);
                return false;
            case "api.ipify.org":
                if (ctx.Request.QueryString["format"] == "json") Send(ctx, 200, new JsonObject { ["ip"] = remote });
                else SendBytes(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(remote));
                return true;
            case "ifconfig.me":
                if (rest != "ip") return false;
                SendBytes(ctx, 200, "text/plain", Encoding.UTF8.GetBytes(remote + "\n"));
                return true;
            case "api":
                return Account(ctx, method, rest);
            case "version.json":
                return SendFile(ctx, InData("version.json"));
        }
        return false;
    }

    // ------------------------------------------------------------ Modrinth

    class Pack
    {
        public string Id, File, Name, Summary, VersionId, Mc;
        public List<string> Loaders = new List<string>();
    }

    static IEnumerable<Pack> Packs()
    {
        foreach (string f in Directory.GetFiles(data, "*.mrpack").OrderBy(x => x, StringComparer.Ordinal))
        {
            JsonNode index;
            using (var zip = ZipFile.OpenRead(f))
            {
                var entry = zip.GetEntry("modrinth.index.json");
                if (entry == null) continue;
                using (var s = entry.Open()) index = JsonNode.Parse(s);
            }
            var pack = new Pack { Id = Path.GetFileNameWithoutExtension(f), File = f };
            pack.Name = (string)index["name"] ?? pack.Id;
            pack.Summary = (string)index["summary"] ?? "";
            pack.VersionId = (string)index["versionId"] ?? "1";
            var deps = index["dependencies"] as JsonObject ?? new JsonObject();
            foreach (var kv in deps)
            {
                if (kv.Key == "minecraft") pack.Mc = (string)kv.Value;
                else pack.Loaders.Add(kv.Key.Replace("-loader", ""));
            }
            yield return pack;
        }
    }

    static JsonArray Strings(IEnumerable<string> items)
    {
        var a = new JsonArray();
        foreach (string s in items) if (s != null) a.Add(s);
        return a;
    }

    static bool Search(HttpListenerContext ctx, string query)
    {
        var hits = new JsonArray();
        foreach (var pack in Packs())
        {
            if (query.Length > 0 && pack.Name.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0
                && pack.Id.IndexOf(query, StringComparison.OrdinalIgnoreCase) < 0) continue;
            hits.Add(new JsonObject
            {
                ["project_id"] = pack.Id, ["slug"] = pack.Id, ["title"] = pack.Name, ["description"] = pack.Summary,
                ["project_type"] = "modpack", ["versions"] = Strings(new[] { pack.Mc }), ["categories"] = Strings(pack.Loaders),
                ["latest_version"] = pack.VersionId, ["downloads"] = 0
            });
        }
        Send(ctx, 200, new JsonObject { ["hits"] = hits, ["offset"] = 0, ["limit"] = hits.Count, ["total_hits"] = hits.Count });
        return true;
    }

    static bool Versions(HttpListenerContext ctx, string id, string me)
    {
        var pack = Packs().FirstOrDefault(x => x.Id == id);
        if (pack == null) return false;
        var file = new JsonObject
        {
            ["url"] = me + "/cdn.modrinth.com/" + Uri.EscapeDataString(Path.GetFileName(pack.File)),
            ["filename"] = Path.GetFileName(pack.File), ["primary"] = true, ["size"] = new FileInfo(pack.File).Length,
            ["hashes"] = new JsonObject { ["sha1"] = Hash(SHA1.Create(), pack.File) }
        };
        Send(ctx, 200, new JsonArray(new JsonObject
        {
            ["id"] = pack.VersionId, ["project_id"] = pack.Id, ["name"] = pack.Name + " " + pack.VersionId,
            ["version_number"] = pack.VersionId, ["game_versions"] = Strings(new[] { pack.Mc }), ["loaders"] = Strings(pack.Loaders),
            ["files"] = new JsonArray(file)
        }));
        return true;
    }

    // ------------------------------------------------------------ game server jars

    static string GameJar(string mc) { return InData(Path.Combine("mc", mc + ".jar")); }

    static IEnumerable<string> GameVersions()
    {
        string dir = Path.Combine(data, "mc");
        if (!Directory.Exists(dir)) return new string[0];
        return Directory.GetFiles(dir, "*.jar").Select(Path.GetFileNameWithoutExtension).OrderByDescending(x => x, StringComparer.Ordinal);
    }

    static bool Manifest(HttpListenerContext ctx, string me)
    {
        var versions = new JsonArray();
        var held = GameVersions().ToList();
        foreach (string v in held)
            versions.Add(new JsonObject { ["id"] = v, ["type"] = "release", ["url"] = me + "/piston-meta.mojang.com/v1/packages/" + Uri.EscapeDataString(v) + ".json" });
        string latest = held.FirstOrDefault() ?? "";
        Send(ctx, 200, new JsonObject { ["latest"] = new JsonObject { ["release"] = latest, ["snapshot"] = latest }, ["versions"] = versions });
        return true;
    }

    static bool GameVersion(HttpListenerContext ctx, string mc, string me)
    {
        string jar = GameJar(mc);
        if (jar == null || !File.Exists(jar)) return false;
        var server = new JsonObject
        {
            ["sha1"] = Hash(SHA1.Create(), jar), ["size"] = new FileInfo(jar).Length,
            ["url"] = me + "/cdn.modrinth.com/mc/" + Uri.EscapeDataString(mc) + ".jar"
        };
        Send(ctx, 200, new JsonObject { ["id"] = mc, ["type"] = "release", ["downloads"] = new JsonObject { ["server"] = server } });
        return true;
    }

    static bool PaperBuilds(HttpListenerContext ctx, string mc, string me)
    {
        string jar = GameJar(mc);
        if (jar == null || !File.Exists(jar)) return false;
        var download = new JsonObject
        {
            ["name"] = "paper-" + mc + "-1.jar", ["size"] = new FileInfo(jar).Length,
            ["checksums"] = new JsonObject { ["sha256"] = Hash(SHA256.Create(), jar) },
            ["url"] = me + "/cdn.modrinth.com/mc/" + Uri.EscapeDataString(mc) + ".jar"
        };
        // Only one build is ever listed, with id 1 on the STABLE channel, whereas Paper lists
        // every build of the version.
        Send(ctx, 200, new JsonArray(new JsonObject { ["id"] = 1, ["channel"] = "STABLE", ["downloads"] = new JsonObject { ["server:default"] = download } }));
        return true;
    }

    // ------------------------------------------------------------ Java

    static bool JavaZip(HttpListenerContext ctx, string feature)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            // A JRE zip holds everything under one top folder.
            foreach (string f in Directory.GetFiles(javaDir, "*", SearchOption.AllDirectories))
                zip.CreateEntryFromFile(f, "jdk-" + feature + "-jre/" + Path.GetRelativePath(javaDir, f).Replace('\\', '/'));
        }
        SendBytes(ctx, 200, "application/zip", ms.ToArray());
        return true;
    }

    // ------------------------------------------------------------ account and update server

    static bool Account(HttpListenerContext ctx, string method, string rest)
    {
        JsonNode body = null;
        if (ctx.Request.HasEntityBody)
        {
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
            {
                try { body = JsonNode.Parse(r.ReadToEnd()); }
                catch (Exception) { Send(ctx, 400, new JsonObject { ["message"] = "请求不是有效的 JSON" }); return true; }
            }
        }
        lock (users)
        {
            if (method == "POST" && (rest == "auth/register" || rest == "auth/login"))
            {
                string email = ((string)body?["email"] ?? "").Trim().ToLowerInvariant();
                string password = (string)body?["password"] ?? "";
                User user;
                users.TryGetValue(email, out user);
                if (rest == "auth/register")
                {
                    if (email.Length == 0 || password.Length == 0) { Send(ctx, 400, new JsonObject { ["message"] = "邮箱和密码不能为空" }); return true; }
                    if (user != null) { Send(ctx, 409, new JsonObject { ["message"] = "该邮箱已注册" }); return true; }
                    user = users[email] = new User { Email = email, Password = password, Nickname = (string)body?["nickname"] ?? email };
                }
                else if (user == null || user.Password != password)
                {
                    Send(ctx, 401, new JsonObject { ["message"] = "邮箱或密码错误" });
                    return true;
                }
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = user;
                Send(ctx, 200, new JsonObject { ["token"] = token, ["user"] = UserJson(user) });
                return true;
            }
            if (rest != "auth/me" && rest != "user/state") return false;
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            User me;
            if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth.Substring(7), out me))
            {
                Send(ctx, 401, new JsonObject { ["message"] = "未登录或登录已过期" });
                return true;
            }
            if (rest == "auth/me" && method == "PATCH")
            {
                me.Nickname = (string)body?["nickname"] ?? me.Nickname;
                me.Avatar = (string)body?["avatar"] ?? me.Avatar;
                Send(ctx, 200, new JsonObject { ["user"] = UserJson(me) });
                return true;
            }
            if (rest == "user/state" && method == "PUT")
            {
                me.State = body?["data"]?.ToJsonString();
                Send(ctx, 200, new JsonObject { ["ok"] = true });
                return true;
            }
            if (rest == "user/state" && method == "GET")
            {
                Send(ctx, 200, new JsonObject { ["data"] = me.State == null ? null : JsonNode.Parse(me.State) });
                return true;
            }
        }
        return false;
    }

    static JsonObject UserJson(User u)
    {
        return new JsonObject { ["email"] = u.Email, ["nickname"] = u.Nickname, ["avatar"] = u.Avatar };
    }

    // ------------------------------------------------------------ helpers

    // A path in the data folder, or null where rel climbs out of it.
    static string InData(string rel)
    {
        string full = Path.GetFullPath(Path.Combine(data, rel));
        return full.StartsWith(data + Path.DirectorySeparatorChar) ? full : null;
    }

    static string Hash(HashAlgorithm algorithm, string file)
    {
        using (algorithm)
        using (var s = File.OpenRead(file))
            return Convert.ToHexString(algorithm.ComputeHash(s)).ToLowerInvariant();
    }

    static bool SendFile(HttpListenerContext ctx, string file)
    {
        if (file == null || !File.Exists(file)) return false;
        SendBytes(ctx, 200, file.EndsWith(".json") ? "application/json" : "application/octet-stream", File.ReadAllBytes(file));
        return true;
    }

    static void Send(HttpListenerContext ctx, int status, JsonNode json)
    {
        SendBytes(ctx, status, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(json.ToJsonString()));
    }

    static void SendBytes(HttpListenerContext ctx, int status, string type, byte[] bytes)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
