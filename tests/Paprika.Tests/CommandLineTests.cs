using Recipes;
using Xunit;

namespace Paprika.Tests;

// The command line sets the server endpoint and the data folder, which other tests set too.
[Collection(nameof(CommandLine))]
public class CommandLineTests
{
    [Fact]
    public void OptionsAreTakenOutAndPathsKept()
    {
        string[] rest = CommandLine.ParseArgs(new[] { "a.paprikarecipes", "--THEME=dark", "--culture", "de-DE", "--scan-delay", "5", "b.zip", "--log-level" }, false);

        Assert.Equal(new[] { "a.paprikarecipes", "b.zip" }, rest);
        Assert.Empty(CommandLine.ParseArgs(null, false));
    }

    [Fact]
    public void ServerOptionsChooseTheEndpoint()
    {
        ServerEndpoint before = ServerEndpoint.Default;
        try
        {
            CommandLine.ParseArgs(new[] { "--server-host", "example.invalid", "--server-port=4100" }, true);
            Assert.Same(before, ServerEndpoint.Default);

            CommandLine.ParseArgs(new[] { "--server", "other" }, true);
            Assert.Same(before, ServerEndpoint.Default);

            CommandLine.ParseArgs(new[] { "--server=Ollama", "--server-host", "example.invalid", "--server-port=4100" }, true);
            Assert.Equal(Alignment.Center, ServerEndpoint.Default.Kind);
            Assert.Equal("http://example.invalid:4100", ServerEndpoint.Default.ConnectionString);
        }
        finally
        {
            ServerEndpoint.Default = before;
        }
    }

    [Fact]
    public void RunOptionsAreApplied()
    {
        string dataRoot = AppPaths.CustomDataRoot;
        var level = TraceLog.MinimumLevel;
        try
        {
            CommandLine.ParseArgs(new[] { "--theme", "Dark", "--devtools-port=9222", "--perf-log", "perf.log", "--log-level", "warn", "--data-dir=data" }, true);

            Assert.Equal("dark", CommandLine.Theme);
            Assert.Equal(9222, CommandLine.DevToolsPort);
            Assert.Equal(System.IO.Path.GetFullPath("perf.log"), CommandLine.DataDirectory);
            Assert.Equal(System.Diagnostics.TraceLevel.Warning, TraceLog.MinimumLevel);
            Assert.Equal("data", AppPaths.CustomDataRoot);
        }
        finally
        {
            AppPaths.CustomDataRoot = dataRoot;
            TraceLog.MinimumLevel = level;
        }
    }
}
