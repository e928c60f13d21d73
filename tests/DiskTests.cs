/*
 * Checks the machine-level commands: finding and installing Java, disk usage by category, cleaning
 * the cache, backing up a world, opening folders and web addresses, and the public IP. Files are
 * written under app.Dir, which all tests in the collection share. So usage is checked as the
 * difference from a reading taken before, not as an absolute size.
 */
using System.IO;
using System.Linq;
using Xunit;

// Jobs 6, 7 and 8: Java, files and disk, opening folders and links, the public IP.
[Collection("app")]
public class DiskTests
{
    readonly App app;
    public DiskTests(App app) { this.app = app; }

    /// <summary>
    /// Joins the given parts under the app's directory.
    /// </summary>
    string InDir(params string[] parts) { return Path.Combine(new[] { app.Dir }.Concat(parts).ToArray()); }

    /// <summary>
    /// Writes a file of size zero bytes, creating missing parent folders first.
    /// </summary>
    static void Write(string path, int size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, new byte[size]);
    }

    [Fact]
    public void JavaListAndSysFindTheJavaOfTheStart()
    {
        // The Java in App.Root's stubs folder reports version 17 and is picked as best, and sys
        // names the same one.
        string java = Path.Combine(App.Root, "stubs", "java", "bin", "java.exe");
        var list = app.Ask("java.list");
        Assert.Contains(list["list"].AsArray(), j => (string)j["path"] == java && ((string)j["version"]).StartsWith("17"));
        Assert.Equal(java, (string)list["best"]);
        var sys = app.Ask("sys");
        Assert.Equal(java, (string)sys["java"]);
        Assert.StartsWith("17", (string)sys["javaVersion"]);
        Assert.True((long)sys["total"] > 0);
    }

    [Fact]
    public void JavaInstallUnpacksTheRuntime()
    {
        var done = app.Ask("java.install");
        Assert.Equal("done", (string)done["ev"]);
        // java.install unpacks a Java 21 runtime into runtime/java/21 under app.Dir and answers
        // with the path of its java.exe.
        Assert.Equal(InDir("runtime", "java", "21", "bin", "java.exe"), (string)done["java"]);
        Assert.True(File.Exists((string)done["java"]));
    }

    [Fact]
    public void UsageCountsWorldsApartAndCleanCacheEmptiesTheCache()
    {
        var before = app.Ask("usage");
        // A world folder counts as world, other instance files count as packs, and anything under
        // cache counts as cache. Adding 1000, 500 and 300 bytes moves those three totals by
        // exactly those amounts.
        Write(InDir("instances", "usage", "world", "level.dat"), 1000);
        Write(InDir("instances", "usage", "server.jar"), 500);
        Write(InDir("cache", "old", "pack.mrpack"), 300);
        var after = app.Ask("usage");
        Assert.Equal(1000, (long)after["world"] - (long)before["world"]);
        Assert.Equal(500, (long)after["packs"] - (long)before["packs"]);
        Assert.Equal(300, (long)after["cache"] - (long)before["cache"]);

        var ok = app.Ask("cleanCache");
        Assert.Equal("ok", (string)ok["ev"]);
        // cleanCache reports the whole cache total, as measured just before, as freed, and leaves
        // no file anywhere under cache.
        Assert.Equal((long)after["cache"], (long)ok["freed"]);
        Assert.Empty(Directory.GetFiles(InDir("cache"), "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void BackupCopiesTheWorldAndNeedsOne()
    {
        Write(InDir("instances", "saved", "world", "region", "r.0.0.mca"), 64);
        var ok = app.Ask("backup", new { slug = "saved" });
        Assert.Equal("ok", (string)ok["ev"]);
        // The copy lands in the instance's backups folder under a name starting "world-", and
        // keeps the world's inner layout.
        Assert.StartsWith(InDir("instances", "saved", "backups", "world-"), (string)ok["dir"]);
        Assert.True(File.Exists(Path.Combine((string)ok["dir"], "region", "r.0.0.mca")));

        Directory.CreateDirectory(InDir("instances", "unsaved"));
        // An instance folder with no world in it answers code "noworld".
        Assert.Equal("noworld", (string)app.Ask("backup", new { slug = "unsaved" })["code"]);
    }

    [Fact]
    public void OpenDirOpensAFolder()
    {
        Assert.Equal("ok", (string)app.Ask("openDir", new { path = InDir("instances") })["ev"]);
    }

    [Theory]
    [InlineData("file:///etc/passwd", "只允许打开 http/https 地址")]
    [InlineData("", "地址为空")]
    public void OpenUrlRefusesWhatIsNotAWebAddress(string url, string why)
    {
        // Only http and https addresses are opened, and a file address and an empty one each get
        // their own message.
        var e = app.Ask("openUrl", new { url });
        Assert.Equal("error", (string)e["ev"]);
        Assert.Equal(why, (string)e["msg"]);
    }

    [Fact]
    public void IpAnswersTheAddressTheRequestCameFrom()
    {
        // The loopback address comes back because the request reached the server from this
        // machine.
        Assert.Equal("127.0.0.1", (string)app.Ask("ip")["ip"]);
    }
}
