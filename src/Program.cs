using Norromex.Models; using Norromex.Services;

internal class Program
{
/// <summary>
/// This is printed to standard error and returns 2, matching argument errors.
/// </summary>
internal static int Usage()
{
    Console.Error.WriteLine(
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
        "Set NORROMEX_PAT in the process environment. Use Azure DevOps environment names.");
    return 2;
}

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
