/*
 * Drives the account commands through app.Ask, once with an empty server string, where everything
 * stays on this machine, and once against app.Mirror, where register, login, update, push and pull
 * go over the network. The shared App of the "app" collection carries state between calls: the
 * token of the latest login is what account.load reports afterwards, until account.clear drops it.
 * Each answer is a JsonNode, and the tests read its mode, token, code, msg and body fields
 * directly.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

// Jobs 9 and 10: the account, local or on the account server, its synced settings, and the update check.
[Collection("app")]
public class AccountTests
{
    readonly App app;
    public AccountTests(App app) { this.app = app; }

    /// <summary>
    /// Every call sends an empty nickname, so the local test can show what nickname the app picks
    /// on its own.
    /// </summary>
    JsonNode Login(string cmd, string server, string email, string password)
    {
        return app.Ask(cmd, new { server, email, password, nickname = "" });
    }

    [Fact]
    public void WithoutAServerTheAccountAndItsSettingsStayOnThisMachine()
    {
        // With an empty server the mode is "local", the email comes back lowercased, and the blank
        // nickname becomes "local".
        var a = Login("account.register", "", "Local@Example.com", "secret1");
        Assert.Equal("local", (string)a["mode"]);
        Assert.Equal("local@example.com", (string)a["email"]);
        Assert.Equal("local", (string)a["nickname"]);

        // A local push with the token "local" writes the data text unchanged to
        // userdata/account-state.json under app.Dir, and a local pull hands the same text back as
        // body.
        Assert.Equal("local", (string)app.Ask("account.push", new { server = "", token = "local", data = "{\"mem\":2048}" })["mode"]);
        Assert.Equal("{\"mem\":2048}", File.ReadAllText(Path.Combine(app.Dir, "userdata", "account-state.json")));
        Assert.Equal("{\"mem\":2048}", (string)app.Ask("account.pull", new { server = "", token = "local" })["body"]);
    }

    [Fact]
    public void TheAccountServerRegistersLogsInUpdatesAndSyncs()
    {
        string server = app.Mirror;
        var reg = Login("account.register", server, "remote@example.com", "secret1");
        Assert.Equal("remote", (string)reg["mode"]);
        // Registering an email that already exists answers code "auth", and so does a login with
        // the wrong password.
        Assert.Equal("auth", (string)Login("account.register", server, "remote@example.com", "secret1")["code"]);
        Assert.Equal("auth", (string)Login("account.login", server, "remote@example.com", "wrong-password")["code"]);
        var login = Login("account.login", server, "remote@example.com", "secret1");
        string token = (string)login["token"];
        Assert.NotEqual("", token);
        // Each login issues a fresh token, different from the one registration returned.
        Assert.NotEqual((string)reg["token"], token);

        // account.load reports the token of the latest login, so the session is remembered between
        // commands.
        var loaded = app.Ask("account.load");
        Assert.True((bool)loaded["logged"]);
        Assert.Equal(token, (string)loaded["token"]);

        var upd = app.Ask("account.update", new { server, token, email = "remote@example.com", nickname = "新名字", avatar = "data:image/png;base64,AA==" });
        Assert.Equal("已同步到账号", (string)upd["msg"]);
        Assert.Equal("新名字", (string)Login("account.login", server, "remote@example.com", "secret1")["nickname"]);

        Assert.Equal("remote", (string)app.Ask("account.push", new { server, token, data = "{\"port\":25570}" })["mode"]);
        var pull = app.Ask("account.pull", new { server, token });
        // A remote pull wraps what was pushed: body is JSON with the pushed object under "data". A
        // local pull returns the raw text instead.
        Assert.Equal(25570, (int)JsonNode.Parse((string)pull["body"])["data"]["port"]);
        // An unknown token gets code "sync" rather than "auth".
        Assert.Equal("sync", (string)app.Ask("account.pull", new { server, token = "not-a-token" })["code"]);

        app.Ask("account.clear");
        Assert.False((bool)app.Ask("account.load")["logged"]);
    }

    [Theory]
    [InlineData("no-at-sign", "secret1")]
    [InlineData("short@example.com", "12345")]
    public void ABadEmailOrShortPasswordIsRefusedBeforeAnyRequest(string email, string password)
    {
        // Port 9 has no server here: a request would answer "offline".
        Assert.Equal("auth", (string)Login("account.login", "http://127.0.0.1:9", email, password)["code"]);
    }

    [Fact]
    public void ANicknameLongerThan20IsRefused()
    {
        // A 21-character nickname is refused with "auth" even in local mode.
        var e = app.Ask("account.update", new { server = "", token = "local", email = "a@b.c", nickname = new string('x', 21), avatar = "" });
        Assert.Equal("auth", (string)e["code"]);
    }

    [Fact]
    public void AppUpdateAnswersTheServersVersionJson()
    {
        // The mirror serves version.json from app.Data, and app.update hands back its text
        // unchanged. With no server it answers code "update".
        File.WriteAllText(Path.Combine(app.Data, "version.json"), "{\"version\":\"9.9.9\"}");
        Assert.Equal("{\"version\":\"9.9.9\"}", (string)app.Ask("app.update", new { server = app.Mirror })["body"]);
        Assert.Equal("update", (string)app.Ask("app.update", new { server = "" })["code"]);
    }
}
