using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using Norromex.Models; using Norromex.Services;

internal class Program
{
/// <summary>
/// Runs the command that the first argument names; anything else shows the usage.
/// </summary>
internal static async Task<int> Main(string[] args)
{
    switch (args.FirstOrDefault())
    {
        case "overview" when args.Length == 2 && SplitPath(args[1]) is [var organization, var project]:
            return await RunAsync(async (pat, ct) =>
            {
                using var client = AzureDevOpsClient.WithPat(organization, pat);
                var config = await AllEnvironmentsAsync(client, organization, project, ct);
                var rows = await new DeploymentService(client, config).LoadAsync(new ErrorProgress(), ct);
                Overview.Print(Console.Out, organization + "/" + project, config.Environments, rows);
                return 0;
            });
        case "deployments":
            return await DeploymentHistory.RunAsync(args, UsageText);
        default:
            return Usage();
    }
}

/// <summary>
/// Splits "organization/project[/...]" on '/', or gives null when a part is blank or the
/// organization or project would not pass DeploymentHistory's checks.
/// </summary>
private static string[]? SplitPath(string path)
{
    var parts = path.Split('/');
    return parts.Length >= 2 && parts.All(part => !string.IsNullOrWhiteSpace(part))
        && Regex.IsMatch(parts[0], "\\A[A-Za-z0-9][A-Za-z0-9-]*\\z") && parts[1] is not ("." or "..") ? parts : null;
}

/// <summary>
/// Runs a command with the PAT from NORROMEX_PAT. Errors end with a one-line message and exit 1,
/// and Ctrl+C with 130, as in DeploymentHistory.
/// </summary>
private static async Task<int> RunAsync(Func<string, CancellationToken, Task<int>> command)
{
    var pat = Environment.GetEnvironmentVariable("NORROMEX_PAT");
    if (string.IsNullOrWhiteSpace(pat))
    {
        Console.Error.WriteLine("Set NORROMEX_PAT in this process environment to an Azure DevOps PAT with access to the project.");
        return 2;
    }
    using var cancellation = new CancellationTokenSource();
    ConsoleCancelEventHandler cancel = (_, e) => { e.Cancel = true; cancellation.Cancel(); };
    Console.CancelKeyPress += cancel;
    try
    {
        return await command(pat, cancellation.Token);
    }
    catch (UnauthorizedException)
    {
        Console.Error.WriteLine("Azure DevOps rejected the PAT. Check that it is valid for this organization.");
    }
    catch (HttpRequestException exception)
    {
        Console.Error.WriteLine(exception.StatusCode is { } status
            ? $"Azure DevOps request failed (HTTP {(int)status}). Check the organization, project and PAT access."
            : "Could not connect to Azure DevOps.");
    }
    catch (JsonException)
    {
        Console.Error.WriteLine("Azure DevOps returned an unexpected response.");
    }
    catch (InvalidOperationException exception)
    {
        Console.Error.WriteLine(exception.Message);
    }
    catch (OperationCanceledException)
    {
        Console.Error.WriteLine(cancellation.IsCancellationRequested ? "Cancelled." : "Azure DevOps request timed out.");
        return cancellation.IsCancellationRequested ? 130 : 1;
    }
    finally
    {
        Console.CancelKeyPress -= cancel;
    }
    return 1;
}

/// <summary>A workspace of the project with all its environments selected.</summary>
private static async Task<DashboardConfig> AllEnvironmentsAsync(AzureDevOpsClient client, string organization, string project, CancellationToken ct) => new()
{
    Organization = organization,
    Project = project,
    SelectedEnvironments = (await new DiscoveryService(client).EnvironmentsAsync(project, ct)).Select(environment => new EnvironmentSelection { Id = environment.Id, Name = environment.Name }).ToList()
};

/// <summary>Writes progress to standard error as it is reported.</summary>
private sealed class ErrorProgress : IProgress<string>
{
    public void Report(string value) => Console.Error.WriteLine(value);
}

/// <summary>
/// This is printed to standard error and returns 2, matching argument errors.
/// </summary>
internal static int Usage()
{
    Console.Error.WriteLine(UsageText);
    return 2;
}

internal const string UsageText =
        "norromex-cli\r\n" +
        "    Open the interactive dashboard and workspace setup.\r\n" +
        "norromex-cli --sample\r\n" +
        "    Explore the interactive dashboard with offline sample data.\r\n" +
        "norromex-cli overview <organization/project>\r\n" +
        "    Show the last successful deployment and what's happening next across environments.\r\n" +
        "norromex-cli watch <organization/project>\r\n" +
        "    Browse deployments interactively, filter pipelines and refresh on demand.\r\n" +
        "norromex-cli approvals <organization/project/environment[/pipeline-path]>\r\n" +
        "    List builds waiting for approval in the named environment.\r\n" +
        "norromex-cli approve <organization> <build-id> [--stage <stage>] [--cancel-previous]\r\n" +
        "    Approve a matching build. Optionally cancel older runs still waiting at the same gate.\r\n" +
        "norromex-cli deployments <organization> <project> <environment-id>\r\n" +
        "    Export deployment history as JSON.\r\n" +
        "\r\n" +
        "Set NORROMEX_PAT in the process environment. Use Azure DevOps environment names.";

/// <summary>
/// Asks each visible project in turn, one request per project, and returns the name of the first
/// that reports a build with exactly this ID. Returns null when no project has it.
/// </summary>
internal static async Task<string?> FindBuildProjectAsync(AzureDevOpsClient client, DiscoveryService discovery, int buildId, CancellationToken ct)
{
    foreach (var project in await discovery.ProjectsAsync(ct))
    {
        var requestUrl = $"{client.BaseUrl}/{Uri.EscapeDataString(project.Id)}/_apis/build/builds?buildIds={buildId}&api-version=7.1";
        var builds = (await client.GetAsync<ApiList<Build>>(requestUrl, ct)).Item1.Value;
        if (builds.Any(build => build.Id == buildId)) return project.Name;
    }
    return null;
}
}
