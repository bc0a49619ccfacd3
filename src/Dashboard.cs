using System.Text.Json;
using Norromex.Models;
using Norromex.Services;

/// <summary>
/// The interactive dashboard and workspace setup. Commands are read as lines from standard input
/// and everything is written as plain text to standard output, so it works in a terminal and with
/// piped input alike.
/// </summary>
internal static class Dashboard
{
    private static string WorkspacePath => Path.Combine(DashboardConfig.UserDataFolder, "workspace.json");

    /// <summary>
    /// Shows the rows that <paramref name="load" /> gives for the workspace until the input ends or
    /// says q. With <paramref name="setup" />, s runs the workspace setup again.
    /// </summary>
    public static async Task<int> RunAsync(DashboardConfig config, Func<DashboardConfig, Task<List<DashboardRow>>> load, Func<Task<DashboardConfig?>>? setup = null)
    {
        var hint = "Type a pipeline number for its details, f TEXT to filter pipelines, f to show all, r to refresh" + (setup == null ? "" : ", s for the workspace setup") + " or q to quit.";
        var rows = await load(config);
        var filter = "";
        var shown = Show(config, rows, filter, hint);
        while (Console.ReadLine()?.Trim() is { } line && line != "q")
        {
            if (int.TryParse(line, out var number) && number >= 1 && number <= shown.Count)
            {
                Details(shown[number - 1]);
                continue;
            }
            if (line == "f" || line.StartsWith("f "))
            {
                filter = line[1..].Trim();
            }
            else if (line == "r")
            {
                rows = await load(config);
            }
            else if (line == "s" && setup != null)
            {
                if (await setup() is not { } workspace) return 0;
                config = workspace;
                rows = await load(config);
            }
            else
            {
                Console.WriteLine(hint);
                continue;
            }
            shown = Show(config, rows, filter, hint);
        }
        return 0;
    }

    /// <summary>
    /// Prints the title and table, then the pipelines whose name holds <paramref name="filter" />,
    /// numbered under their layout group; returns them in that order.
    /// </summary>
    private static List<DashboardRow> Show(DashboardConfig config, List<DashboardRow> rows, string filter, string hint)
    {
        var matching = rows.Where(row => row.Application.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToList();
        Console.WriteLine();
        Overview.Print(Console.Out, string.IsNullOrEmpty(config.DashboardTitle) ? config.Organization + "/" + config.Project : config.DashboardTitle, config.Environments, matching);
        var groups = config.Layout.Select(group => (group.Group, Rows: group.Applications.SelectMany(app => matching.Where(row => string.Equals(row.Application, app, StringComparison.OrdinalIgnoreCase))).ToList())).ToList();
        // Pipelines in no group, as in a workspace without a layout, follow without a heading.
        groups.Add(("", matching.Except(groups.SelectMany(group => group.Rows)).ToList()));
        var shown = new List<DashboardRow>();
        Console.WriteLine();
        foreach (var (group, members) in groups.Where(group => group.Rows.Count > 0))
        {
            if (group != "") Console.WriteLine(group);
            foreach (var row in members)
            {
                shown.Add(row);
                row.LatestRun?.UpdateCountdown(DateTimeOffset.UtcNow);
                Console.WriteLine($"  {shown.Count,2}. {row.Application}: " + (row.LatestRun is { } run ? $"#{run.BuildNumber} {run.BusyOn}{run.Countdown}" : "no recent run"));
            }
        }
        if (shown.Count == 0) Console.WriteLine("No pipelines match \"" + filter + "\".");
        Console.WriteLine(hint);
        return shown;
    }

    private static void Details(DashboardRow row)
    {
        Console.WriteLine();
        Console.WriteLine(row.Application);
        if (row.LatestRun is { } run) Print(2, run.ToolTip + "\n" + run.QueuedSummary);
        if (row.EarlierRuns.Count > 0) Console.WriteLine("  Earlier runs:");
        foreach (var earlier in row.EarlierRuns) Print(4, earlier.ToolTip);
        foreach (var cell in row.Cells)
        {
            Console.WriteLine("  " + cell.EnvironmentLabel);
            Print(4, cell.HasData || cell.HasPendingApprovals ? cell.CellToolTip + "\n" + cell.StatusToolTip : "No deployment.");
        }
        if (row.HasUnmappedApprovals)
        {
            Console.WriteLine("  " + row.UnmappedApprovalToolTip);
            Overview.PrintApprovals(Console.Out, "unknown environment", row.PendingApprovals.Where(item => !row.Cells.Any(cell => cell.EnvironmentName == item.Cell.EnvironmentName)).ToList());
        }
    }

    /// <summary>Prints each line of <paramref name="text" /> that is not blank, indented.</summary>
    private static void Print(int indent, string text)
    {
        foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Console.WriteLine(new string(' ', indent) + line);
    }

    /// <summary>The workspace saved by the setup, or null when there is none or it cannot be read.</summary>
    public static DashboardConfig? SavedWorkspace()
    {
        try
        {
            return File.Exists(WorkspacePath) ? JsonSerializer.Deserialize<DashboardConfig>(File.ReadAllText(WorkspacePath)) : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Asks for the organization, project, environments and pipelines by number and saves the
    /// workspace. Null when the input ends first.
    /// </summary>
    public static async Task<DashboardConfig?> SetupAsync(string pat, CancellationToken ct)
    {
        using var accounts = AzureDevOpsClient.WithPat("", pat);
        if (Choose("Organization", await new DiscoveryService(accounts).OrganizationsAsync(), false) is not [var organization]) return null;
        using var client = AzureDevOpsClient.WithPat(organization, pat);
        var discovery = new DiscoveryService(client);
        if (Choose("Project", (await discovery.ProjectsAsync(ct)).Select(project => project.Name).ToList(), false) is not [var project]) return null;
        var environments = await discovery.EnvironmentsAsync(project, ct);
        if (Choose("Environments", environments.Select(environment => environment.Name).ToList(), true) is not { } names) return null;
        var config = new DashboardConfig
        {
            Organization = organization,
            Project = project,
            SelectedEnvironments = names.Select(name => environments.First(environment => environment.Name == name)).Select(environment => new EnvironmentSelection { Id = environment.Id, Name = environment.Name }).ToList()
        };
        if (Choose("Pipelines", await new DeploymentService(client, config).GetPipelineNamesAsync(ct), true) is not { } pipelines) return null;
        config.Layout = [new() { Group = "Pipelines", Applications = pipelines }];
        Directory.CreateDirectory(DashboardConfig.UserDataFolder);
        File.WriteAllText(WorkspacePath, JsonSerializer.Serialize(config));
        return config;
    }

    /// <summary>
    /// Prints the numbered items and reads the chosen numbers: one, or with <paramref name="several" />
    /// several or none for all. Asks again on a wrong answer; null when the input ends.
    /// </summary>
    private static List<string>? Choose(string what, List<string> items, bool several)
    {
        Console.WriteLine(what + ":");
        for (var index = 0; index < items.Count; index++) Console.WriteLine($"  {index + 1,2}. {items[index]}");
        while (true)
        {
            Console.Write(several ? "Numbers, separated by spaces (empty for all): " : "Number: ");
            if (Console.ReadLine() is not { } line) return null;
            var numbers = line.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(part => int.TryParse(part, out var number) ? number : 0).ToList();
            if (several && numbers.Count == 0) return items;
            if (numbers.Count > 0 && (several || numbers.Count == 1) && numbers.All(number => number >= 1 && number <= items.Count)) return numbers.Distinct().Select(number => items[number - 1]).ToList();
            Console.WriteLine(several ? "Type numbers from the list, or nothing for all." : "Type one number from the list.");
        }
    }
}
