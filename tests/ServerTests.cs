/*
 * Installs servers of each loader type on free ports, launches them, and follows them through
 * their events. Launch needs a finished install, and Stop needs a running launch. Events tagged
 * "srv" are read in order, so Forget("srv") is called before any wait whose event could also be
 * left over from earlier.
 */
using System.IO;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Xunit;

// Job 5, and job 4's loaders: each type of server installs and runs under Java, with its console,
// players and commands.
[Collection("app")]
public class ServerTests
{
    readonly App app;
    public ServerTests(App app) { this.app = app; }

    // Installs a plain server of type on a free port; returns the port.
    int Install(string slug, string type, string ver)
    {
        int port = App.FreePort();
        var done = app.Ask("install", new { slug, loader = new { type, mc = "1.21.1", ver }, mem = 1024, port, online = false });
        Assert.Equal("done", (string)done["ev"]);
        return port;
    }

    string Launch(string slug)
    {
        // Clears older srv events so that "ready" must come from this launch.
        app.Forget("srv");
        string id = app.Send("launch", new { slug, mem = 1024 });
        // "started" answers this request's id, while "ready" arrives later on the srv stream.
        Assert.Equal("started", (string)app.Wait(id)["ev"]);
        app.Wait("srv", "ready");
        return id;
    }

    void Stop(string id)
    {
        app.Send("stop");
        app.Wait("srv", "stopping");
        // After stop, the launch's own id receives exit code 0.
        Assert.Equal(0, (int)app.Wait(id, "exit")["code"]);
    }

    [Fact]
    public void AServerRunsTakesPlayersAndCommandsAndStops()
    {
        int port = Install("run", "vanilla", "");
        string id = Launch("run");
        // Launching an instance that is already running answers code "running".
        Assert.Equal("running", (string)app.Ask("launch", new { slug = "run" })["code"]);

        using (var player = new TcpClient("127.0.0.1", port))
        {
            // Writing a name line to the server's port produces a player event with that name and
            // joined true.
            player.GetStream().Write("Steve\n"u8);
            var joined = app.Wait("srv", "player");
            Assert.Equal("Steve", (string)joined["name"]);
            Assert.True((bool)joined["joined"]);
            // Clears the join before the socket closes, so the next wait sees the leave event and
            // not the join.
            app.Forget("srv");
        }
        Assert.False((bool)app.Wait("srv", "player")["joined"]);

        app.Forget("srv");
        app.Send("stdin", new { text = "say hello" });
        Assert.Contains("say hello", (string)app.Wait("srv", "log")["line"]);
        Stop(id);
    }

    [Fact]
    public void LaunchingAMissingInstanceAnswersNodir()
    {
        Assert.Equal("nodir", (string)app.Ask("launch", new { slug = "never-installed" })["code"]);
    }

    [Fact]
    public void AJavaThatCannotStartLeavesTheServerFreeToLaunchAgain()
    {
        Install("badjava", "vanilla", "");
        // A missing java path answers code "launch". The normal Launch and Stop that follow show
        // the failed start left nothing running behind.
        Assert.Equal("launch", (string)app.Ask("launch", new { slug = "badjava", java = "/no/such/java", mem = 1024 })["code"]);
        Stop(Launch("badjava"));
    }

    [Theory]
    [InlineData("vanilla", "", "server.jar")]
    [InlineData("paper", "", "paper-jar.txt")]
    [InlineData("fabric", "0.16.14", "fabric-server-launch.jar")]
    [InlineData("forge", "52.0.1", "libraries/net/minecraftforge/forge/1.21.1-52.0.1/win_args.txt")]
    [InlineData("neoforge", "21.1.77", "libraries/net/neoforged/neoforge/21.1.77/win_args.txt")]
    public void EachServerTypeInstallsAndStarts(string type, string ver, string file)
    {
        Install(type, type, ver);
        // Each type has its own file that proves the install ran; forge and neoforge keep their
        // args file under libraries.
        Assert.True(File.Exists(Path.Combine(app.Dir, "instances", type, file)));
        Stop(Launch(type));
    }
}
