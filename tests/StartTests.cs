using Xunit;

// Jobs 1 and 2: the program starts, loads the page, answers it, and the window words reach it.
[Collection("app")]
public class StartTests
{
    readonly App app;
    public StartTests(App app) { this.app = app; }

    [Fact]
    public void PathsAnswersTheProgramsFolder()
    {
        var a = app.Ask("paths");
        Assert.Equal("paths", (string)a["ev"]);
        Assert.Equal(app.Dir.TrimEnd('/'), ((string)a["base"]).TrimEnd('/'));
    }

    [Fact]
    public void AnUnknownCommandAnswersError()
    {
        var a = app.Ask("nosuch");
        Assert.Equal("error", (string)a["ev"]);
        Assert.Equal("unknown", (string)a["code"]);
    }

    [Fact]
    public void CloseEndsTheProgram()
    {
        using (var own = new App())
        {
            own.PostRaw("close", true);
            Assert.True(own.Exited(20000));
        }
    }
}
