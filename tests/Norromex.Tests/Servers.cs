using System.Text;
using Microsoft.AspNetCore.Builder;

// Console and environment variables are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Norromex.Tests;

/// <summary>
/// The stand-in server on a free loopback port, with NORROMEX_SERVER and NORROMEX_PAT pointing
/// the program at it and a new user data folder.
/// </summary>
public sealed class Stub : IAsyncDisposable
{
    public const string Pat = "test-pat";
    private readonly WebApplication app;

    private Stub(WebApplication app) => this.app = app;

    public static async Task<Stub> StartAsync()
    {
        Environment.SetEnvironmentVariable("NORROMEX_PAT", Pat);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norromex-").FullName);
        var app = AzureDevOps.StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("NORROMEX_SERVER", app.Urls.First());
        return new Stub(app);
    }

    /// <summary>A server of the test's own whose routes <paramref name="map" /> sets, for answers the stand-in never gives.</summary>
    public static async Task<Stub> FakeAsync(Action<WebApplication> map)
    {
        var app = WebApplication.CreateBuilder(["--urls", "http://127.0.0.1:0"]).Build();
        map(app);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("NORROMEX_PAT", Pat);
        Environment.SetEnvironmentVariable("NORROMEX_SERVER", app.Urls.First());
        return new Stub(app);
    }

    public async ValueTask DisposeAsync()
    {
        await app.DisposeAsync();
        Environment.SetEnvironmentVariable("NORROMEX_SERVER", null);
    }
}

public static class Cli
{
    /// <summary>Runs Program.Main as a user would, with <paramref name="input" /> as standard input.</summary>
    public static async Task<(int Exit, string Output, string Error)> RunAsync(string[] args, string input = "")
    {
        var (stdin, stdout, stderr) = (Console.In, Console.Out, Console.Error);
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (await Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetIn(stdin);
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }
}
