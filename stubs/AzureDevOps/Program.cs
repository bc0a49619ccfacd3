// Stand-in for Azure DevOps Services, which this project's machines cannot reach: a small local
// HTTP server that serves the REST endpoints norromex-cli calls from data.json beside it.
// Start: NORROMEX_PAT=<pat> dotnet run --project stubs/AzureDevOps -- --urls http://127.0.0.1:5080
namespace AzureDevOps;

internal static class Program
{
    private static void Main(string[] args) => StubServer.Create(args).Run();
}
