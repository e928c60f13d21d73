/*
 * Builds a modpack archive in app.Data, finds it through the search and version endpoints with the
 * app's "http" command, and installs it as an instance, then checks which files landed where.
 * MakePack must run first, because the search, the version list and the mod download are all
 * served from the files it writes. Install always sends the same memory, port, motd and
 * online-mode values, and the server.properties checks look for those values.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

// Jobs 3 and 4: browse modpacks and install an instance, every file from the stand-in hosts.
[Collection("app")]
public class InstallTests
{
    readonly App app;
    public InstallTests(App app) { this.app = app; }

    /// <summary>
    /// Lowercase hex SHA-1, the form used in the pack index and in the install request.
    /// </summary>
    static string Sha1(byte[] data) { return Convert.ToHexString(SHA1.HashData(data)).ToLowerInvariant(); }

    /// <summary>
    /// With an empty rel this is the instance folder itself.
    /// </summary>
    string Inst(string slug, string rel = "") { return Path.Combine(app.Dir, "instances", slug, rel); }

    /// <summary>
    /// A null mrpack means a plain install of the loader alone.
    /// </summary>
    JsonNode Install(string slug, object loader, object mrpack = null)
    {
        return app.Ask("install", new { slug, loader, mrpack, mem = 1024, port = 25600, motd = "测试服", online = false });
    }

    // A pack in the stand-in's data folder, with one mod that it serves too.
    void MakePack(string name)
    {
        byte[] mod = Encoding.UTF8.GetBytes("mod of " + name);
        Directory.CreateDirectory(Path.Combine(app.Data, "mods"));
        File.WriteAllBytes(Path.Combine(app.Data, "mods", name + ".jar"), mod);
        // Every file entry points at these same mod bytes through this URL, so one SHA-1 and one
        // size fit all three entries.
        string url = app.Mirror + "/cdn.modrinth.com/mods/" + name + ".jar";
        var file = new Func<string, JsonObject>(path => new JsonObject
        {
            ["path"] = path, ["hashes"] = new JsonObject { ["sha1"] = Sha1(mod) }, ["downloads"] = new JsonArray(url), ["fileSize"] = mod.Length
        });
        var client = file("mods/client.jar");
        // This entry is required on the client but unsupported on the server, so a server install
        // must skip it.
        client["env"] = new JsonObject { ["client"] = "required", ["server"] = "unsupported" };
        // The third file path and the "overrides/../up.txt" entry both climb out of the instance
        // folder, and the test checks that neither is written there.
        var index = new JsonObject
        {
            ["formatVersion"] = 1, ["game"] = "minecraft", ["versionId"] = "2.0", ["name"] = name,
            ["files"] = new JsonArray(file("mods/server.jar"), client, file("../climbs.jar")),
            ["dependencies"] = new JsonObject { ["minecraft"] = "1.21.1", ["fabric-loader"] = "0.16.14" }
        };
        using (var zip = ZipFile.Open(Path.Combine(app.Data, name + ".mrpack"), ZipArchiveMode.Create))
        {
            // The archive has both overrides and server-overrides entries, and the install copies
            // both into the instance root.
            foreach (var kv in new[] { ("modrinth.index.json", index.ToJsonString()), ("overrides/config/a.txt", "a"), ("server-overrides/config/b.txt", "b"), ("overrides/../up.txt", "up") })
                using (var w = new StreamWriter(zip.CreateEntry(kv.Item1).Open())) w.Write(kv.Item2);
        }
    }

    [Fact]
    public void AModpackFoundBySearchingInstalls()
    {
        MakePack("searchable");
        // The facets parameter is URL-encoded JSON that limits results to modpacks. The pack's
        // unique name makes Single succeed.
        var search = app.Ask("http", new { url = "https://api.modrinth.com/v2/search?query=searchable&facets=%5B%5B%22project_type%3Amodpack%22%5D%5D" });
        Assert.Equal(200, (int)search["status"]);
        var hit = JsonNode.Parse((string)search["body"])["hits"].AsArray().Single();
        var versions = app.Ask("http", new { url = "https://api.modrinth.com/v2/project/" + hit["project_id"] + "/version" });
        var file = JsonNode.Parse((string)versions["body"])[0]["files"][0];

        // Loader type "auto" lets the pack's own dependencies choose. Its fabric-loader entry is
        // why a fabric launch jar is expected.
        var done = Install("pack", new { type = "auto", mc = "1.21.1" }, new { url = (string)file["url"], sha1 = (string)file["hashes"]["sha1"], size = (long)file["size"] });

        Assert.Equal("done", (string)done["ev"]);
        Assert.Equal("mod of searchable", File.ReadAllText(Inst("pack", "mods/server.jar")));
        Assert.False(File.Exists(Inst("pack", "mods/client.jar")));
        Assert.False(File.Exists(Path.Combine(app.Dir, "instances", "climbs.jar")));
        Assert.False(File.Exists(Path.Combine(app.Dir, "instances", "up.txt")));
        Assert.Equal("a", File.ReadAllText(Inst("pack", "config/a.txt")));
        Assert.Equal("b", File.ReadAllText(Inst("pack", "config/b.txt")));
        Assert.True(File.Exists(Inst("pack", "fabric-server-launch.jar")));
        Assert.Contains("eula=true", File.ReadAllText(Inst("pack", "eula.txt")));
        string props = File.ReadAllText(Inst("pack", "server.properties"));
        Assert.Contains("server-port=25600", props);
        Assert.Contains("motd=测试服", props);
        Assert.Contains("online-mode=false", props);
    }

    [Fact]
    public void AModpackWithTheWrongSha1FailsToInstall()
    {
        MakePack("corrupt");
        // A SHA-1 of forty zeros never matches the archive, so the install answers error with a
        // message naming SHA1.
        var e = Install("corrupt", new { type = "auto" }, new { url = app.Mirror + "/cdn.modrinth.com/corrupt.mrpack", sha1 = new string('0', 40), size = 1 });
        Assert.Equal("error", (string)e["ev"]);
        Assert.Contains("SHA1", (string)e["msg"]);
    }

    [Theory]
    [InlineData("quilt")]
    [InlineData("spigot")]
    public void AnUnsupportedLoaderAnswersError(string type)
    {
        // quilt and spigot answer code "install" instead of installing.
        var e = Install("plain-" + type, new { type, mc = "1.21.1", ver = "0.1" });
        Assert.Equal("install", (string)e["code"]);
    }
}
