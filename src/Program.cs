/*
 * Command-line entry point. Main matches the first argument and the argument count to a command.
 * SplitPath checks the path arguments, ApproveOptions parses the flags of approve, and anything
 * unmatched prints the usage with exit 2. Every command except --sample and deployments runs
 * inside RunAsync, which supplies the PAT and a Ctrl+C token and turns Azure DevOps errors into a
 * message and an exit code. The commands build a DashboardConfig, either for all environments of a
 * project or for one environment and optionally one pipeline, and load rows through
 * DeploymentService.
 */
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
        case null:
            // With no arguments, the saved workspace is used, or setup runs when none is saved. If
            // setup gives null, the program ends with exit 0. The dashboard gets LoadAsync for
            // each load and a callback that runs setup again.
            return await RunAsync(async (pat, ct) => (Dashboard.SavedWorkspace() ?? await Dashboard.SetupAsync(pat, ct)) is { } workspace
                ? await Dashboard.RunAsync(workspace, config => LoadAsync(pat, config, ct), () => Dashboard.SetupAsync(pat, ct))
                : 0);
        // --sample reads no PAT and makes no requests. Rows come from the sample data for whatever
        // configuration the dashboard passes in.
        case "--sample" when args.Length == 1:
            return await Dashboard.RunAsync(SampleWorkspace.Configuration(), config => Task.FromResult(SampleWorkspace.Rows(config)));
        // This client is used only to list the environments; each dashboard load goes through
        // LoadAsync with its own client.
        case "watch" when args.Length == 2 && SplitPath(args[1]) is [var organization, var project]:
            return await RunAsync(async (pat, ct) =>
            {
                using var client = AzureDevOpsClient.WithPat(organization, pat);
                return await Dashboard.RunAsync(await AllEnvironmentsAsync(client, organization, project, ct), config => LoadAsync(pat, config, ct));
            });
        case "overview" when args.Length == 2 && SplitPath(args[1]) is [var organization, var project]:
            return await RunAsync(async (pat, ct) =>
            {
                using var client = AzureDevOpsClient.WithPat(organization, pat);
                var config = await AllEnvironmentsAsync(client, organization, project, ct);
                var rows = await new DeploymentService(client, config).LoadAsync(new ErrorProgress(), ct);
                Overview.Print(Console.Out, organization + "/" + project, config.Environments, rows);
                return 0;
            });
        // The pattern needs at least an organization, a project and an environment. Any further
        // segments are joined back with '/' into the pipeline path, so "org/proj/Prod/Team/Api"
        // gives "Team/Api". No further segments give "", which means no pipeline filter.
        case "approvals" when args.Length == 2 && SplitPath(args[1]) is [var organization, var project, var environment, .. var pipeline]:
            return await RunAsync((pat, ct) => ApprovalsAsync(pat, organization, project, environment, string.Join("/", pipeline), ct));
        // With exactly three arguments, args[3..] is empty and has no options. If ApproveOptions
        // returns null, the case fails and the usage is shown.
        case "approve" when args.Length >= 3 && ValidOrganization(args[1])
                && int.TryParse(args[2], out var buildId) && buildId > 0 && ApproveOptions(args[3..]) is var (stage, cancelPrevious):
            return await RunAsync((pat, ct) => ApproveAsync(pat, args[1], buildId, stage, cancelPrevious, ct));
        // deployments checks its own arguments, so any argument count reaches it.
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
    // Only the project is checked for "." and ".."; segments after it, such as an environment
    // name, are not.
    return parts.Length >= 2 && parts.All(part => !string.IsNullOrWhiteSpace(part))
        && ValidOrganization(parts[0]) && parts[1] is not ("." or "..") ? parts : null;
}

/// <summary>Starts with a letter or digit and holds only letters, digits and hyphens.</summary>
internal static bool ValidOrganization(string organization) => Regex.IsMatch(organization, "\\A[A-Za-z0-9][A-Za-z0-9-]*\\z");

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
    // The handler is kept in a variable so finally can detach it, and a later Ctrl+C then never
    // reaches the disposed token source.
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
    // Every handler except the one for cancellation falls through to here, giving exit 1.
    return 1;
}

/// <summary>
/// Prints the builds waiting for approval in one environment, of one pipeline when
/// <paramref name="pipeline" /> names its path, e.g. "Team/Api/Deploy".
/// </summary>
private static async Task<int> ApprovalsAsync(string pat, string organization, string project, string environmentName, string pipeline, CancellationToken ct)
{
    using var client = AzureDevOpsClient.WithPat(organization, pat);
    var discovery = new DiscoveryService(client);
    // The environment name is matched case-insensitively and the first match is used. From here on
    // its own spelling from Azure DevOps is used.
    var environment = (await discovery.EnvironmentsAsync(project, ct)).FirstOrDefault(item => string.Equals(item.Name, environmentName, StringComparison.OrdinalIgnoreCase));
    if (environment == null)
    {
        Console.Error.WriteLine($"Environment \"{environmentName}\" was not found in {organization}/{project}.");
        return 1;
    }
    var config = new DashboardConfig { Organization = organization, Project = project, SelectedEnvironments = [new() { Id = environment.Id, Name = environment.Name }] };
    if (pipeline != "")
    {
        var definition = (await discovery.PipelinesAsync(project, ct)).FirstOrDefault(item => string.Equals(item.DisplayName, pipeline, StringComparison.OrdinalIgnoreCase));
        if (definition == null)
        {
            Console.Error.WriteLine($"Pipeline \"{pipeline}\" was not found in {organization}/{project}.");
            return 1;
        }
        // The pipeline is found by display name, case-insensitively. Mapping its id and setting a
        // one-pipeline layout limits the load to that pipeline.
        config.PipelineIds[pipeline] = definition.Id;
        config.Layout = [new() { Applications = [pipeline] }];
    }
    var rows = await new DeploymentService(client, config).LoadAsync(new ErrorProgress(), ct);
    Overview.PrintApprovals(Console.Out, environment.Name, rows.SelectMany(row => row.PendingApprovals).Where(item => item.Cell.EnvironmentName == environment.Name).ToList());
    return 0;
}

/// <summary>The options of approve, in any order; null for anything else.</summary>
private static (string? Stage, bool CancelPrevious)? ApproveOptions(string[] options)
{
    string? stage = null;
    var cancelPrevious = false;
    for (var index = 0; index < options.Length; index++)
    {
        // Each option is allowed once, in any order, and --stage takes the next argument, which
        // must not be blank. ["--stage", "Prod", "--cancel-previous"] gives ("Prod", true), while
        // a lone "--stage" or a repeated flag gives null.
        if (options[index] == "--cancel-previous" && !cancelPrevious) cancelPrevious = true;
        else if (options[index] == "--stage" && stage == null && index + 1 < options.Length && !string.IsNullOrWhiteSpace(options[index + 1])) stage = options[++index];
        else return null;
    }
    return (stage, cancelPrevious);
}

/// <summary>
/// Approves the build where it waits, at <paramref name="stage" /> when given, and with
/// <paramref name="cancelPrevious" /> cancels the older runs of its pipeline waiting at the same gate.
/// </summary>
private static async Task<int> ApproveAsync(string pat, string organization, int buildId, string? stage, bool cancelPrevious, CancellationToken ct)
{
    using var client = AzureDevOpsClient.WithPat(organization, pat);
    // Only the organization is given, so the build's project has to be found first.
    var project = await FindBuildProjectAsync(client, new DiscoveryService(client), buildId, ct);
    if (project == null)
    {
        Console.Error.WriteLine($"Build {buildId} was not found in any project of {organization}.");
        return 1;
    }
    // The build is fetched again from its project to learn its pipeline definition, which the
    // following lines depend on.
    var (build, _) = await client.GetAsync<Build>($"{client.BaseUrl}/{Uri.EscapeDataString(project)}/_apis/build/builds/{buildId}?api-version=7.1", ct);
    var config = await AllEnvironmentsAsync(client, organization, project, ct);
    config.PipelineIds[build.Definition!.Name] = build.Definition.Id;
    // Limiting the layout to this pipeline is what lets Single below take its one row.
    config.Layout = [new() { Applications = [build.Definition.Name] }];
    var targets = (await new DeploymentService(client, config).LoadAsync(new ErrorProgress(), ct)).Single().PendingApprovals.Select(item => item.Target!).ToList();
    // The stage is matched case-insensitively. No match ends with 1; several matching stages end
    // with 2 and a list of the stages.
    var waiting = targets.Where(target => target.BuildId == buildId && (stage == null || string.Equals(target.Stage, stage, StringComparison.OrdinalIgnoreCase))).ToList();
    if (waiting.Count == 0)
    {
        Console.Error.WriteLine($"Build {buildId} is not waiting for approval{(stage == null ? "" : " at stage " + stage)}.");
        return 1;
    }
    if (waiting.Count > 1)
    {
        Console.Error.WriteLine($"Build {buildId} is waiting for approval at several stages: {string.Join(", ", waiting.Select(target => target.Stage))}. Choose one with --stage.");
        return 2;
    }
    // With cancelPrevious, every pending target of the pipeline is passed, so the service has the
    // other waiting runs to choose from. Without it the list is empty. The result names the runs
    // that were cancelled.
    var cancelled = await new PipelineApprovalService(client, project).ApproveAsync(waiting[0], cancelPrevious ? targets : [], ct);
    Console.WriteLine($"Approved build {buildId} at stage {waiting[0].Stage}.");
    if (cancelled.Count > 0) Console.WriteLine("Cancelled older runs: " + string.Join(", ", cancelled) + ".");
    return 0;
}

/// <summary>A workspace of the project with all its environments selected.</summary>
private static async Task<DashboardConfig> AllEnvironmentsAsync(AzureDevOpsClient client, string organization, string project, CancellationToken ct) => new()
{
    Organization = organization,
    Project = project,
    SelectedEnvironments = (await new DiscoveryService(client).EnvironmentsAsync(project, ct)).Select(environment => new EnvironmentSelection { Id = environment.Id, Name = environment.Name }).ToList()
};

/// <summary>The workspace's rows through a new client and DeploymentService, so timelines are read afresh.</summary>
private static async Task<List<DashboardRow>> LoadAsync(string pat, DashboardConfig config, CancellationToken ct)
{
    // Each load makes its own client, which is disposed when the load ends.
    using var client = AzureDevOpsClient.WithPat(config.Organization, pat);
    return await new DeploymentService(client, config).LoadAsync(new ErrorProgress(), ct);
}

/// <summary>Writes progress to standard error as it is reported.</summary>
private sealed class ErrorProgress : IProgress<string>
{
    public void Report(string value) => Console.Error.WriteLine(value);
}

/// <summary>
/// Returns 2, the same code that DeploymentHistory returns for bad arguments.
/// </summary>
internal static int Usage()
{
    Console.Error.WriteLine(UsageText);
    return 2;
}

/// <summary>
/// DeploymentHistory prints this same text for its own argument errors.
/// </summary>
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
/// Asks each project in turn, in the order ProjectsAsync returns them, for the build id. Returns
/// the name of the first project whose list holds it, or null when none does. The request uses the
/// project's Id, while callers get its Name.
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
