/*
 * Builds fixed sample data without any server. Configuration gives three environments and two
 * groups of five applications in all. Rows turns the configuration's application names into rows
 * whose statuses, build numbers and times change with row index and column, so each dashboard
 * state appears. Run builds the run summaries for each row.
 */
using System.Text.Json;
using Norromex.Models;

namespace Norromex.Services;

public static class SampleWorkspace
{
    // A small storefront organization used as sample data.
    public static DashboardConfig Configuration() => new()
    {
        Organization = "sample-workspace",
        Project = "Product platform",
        DashboardTitle = "Norromex · Sample data",
        SelectedEnvironments =
        [
            new() { Id = 1, Name = "development", DisplayName = "Development" },
            new() { Id = 2, Name = "pre-production", DisplayName = "Pre-production" },
            new() { Id = 3, Name = "production-eu", DisplayName = "Production EU" }
        ],
        Layout =
        [
            new() { Group = "Customer experience", Applications = ["Storefront", "Identity API"] },
            new() { Group = "Platform services", Applications = ["Payments", "Notifications", "Infrastructure checks"] }
        ]
    };

    public static List<DashboardRow> Rows(DashboardConfig config)
    {
        // Each row's trigger reason is taken from a five-entry array by row index, so this needs
        // at most five application names. A null name list gives no rows.
        var rows = (config.GetApplicationNames() ?? []).Select((name, i) => new DashboardRow
        {
            Application = name,
            PipelineUrl = "https://dev.azure.com/",
            LatestRun = Run(420 + i, i == 2 ? StageStatus.Busy : StageStatus.Done,
                          new[] { "individualCI", "pullRequest", "manual", "schedule", "batchedCI" }[i]),
            RecentRuns = Enumerable.Range(0, 5).Select(n => Run(415 + n + i,
                n == 1 && i == 1 ? StageStatus.Failed : StageStatus.Done)).ToList(),
            Cells = config.SelectedEnvironments.Select((env, column) => column == 2 && name == "Infrastructure checks"
                ? new EnvCell { EnvironmentName = env.Name } : new EnvCell
                {
                    EnvironmentName = env.Name,
                    EnvironmentDisplayName = env.Label,
                    HasData = true,
                    BuildId = i == 0 && column == 1 ? 426 : 420 + i - column,
                    TriggerReason = new[] { "individualCI", "pullRequest", "manual", "schedule", "batchedCI" }[i],
                    BuildNumber = i == 0 && column == 1 ? "1.4.26" : $"1.4.{20 + i - column}",
                    BuildTitle = "Improve checkout validation",
                    Branch = column == 0 || (i == 0 && column == 1) ? "main" : "release/1.4",
                    DeployedOn = DateTime.Today.AddHours(9).AddMinutes(i * 13 - column * 120),
                    DeployedBy = column == 2 ? "Sam Lee" : "Jordan Chen",
                    BuildUrl = "https://dev.azure.com/",
                    Indicator = new() { Environment = env.Label, Status = i == 2 && column == 0 ? StageStatus.Busy
                        : i == 1 && column == 1 ? StageStatus.Failed : StageStatus.Done },
                    LastSuccessful = i == 1 && column == 1 ? "release/1.4 #1.4.18" : null
                }).ToList()
        }).ToList();
        // This is the first row's last cell, which is Storefront in Production EU for the sample
        // configuration. It is null when there are no rows or no cells.
        var production = rows.FirstOrDefault()?.Cells.LastOrDefault();
        if (production is not null)
            // Several releases waiting at once, so the aggregated view has content.
            production.PendingApprovals = [.. new[] { 22, 23, 25, 26 }.Select((number, index) => new BuildNotification(
                "Storefront", "Production EU",
                new EnvCell
                {
                    EnvironmentName = production.EnvironmentName,
                    HasData = true,
                    Indicator = new() { Environment = production.EnvironmentLabel, Status = StageStatus.AwaitingApproval },
                    BuildId = 400 + number,
                    BuildNumber = $"1.4.{number}",
                    Branch = "main",
                    BuildTitle = new[] { "Improve request validation", "Refresh payment handling",
                                         "Update release dependencies", "Improve checkout validation" }[index],
                    BuildUrl = "https://dev.azure.com/"
                }, $"sample-approval-{number}")
            {
                // The timestamps rise one hour per approval, from ten hours ago for number 22 to
                // seven hours ago for number 26.
                Target = new(400 + number, 1, "refs/heads/main",
                    DateTimeOffset.UtcNow.AddHours(-10 + index),
                    "Production", production.EnvironmentName,
                    [$"sample-{number}"])
            })];
        return rows;
    }

    /// <summary>
    /// Any status other than busy or done is labeled "failed". An estimated finish, seven minutes
    /// from now, is set only while the run is busy.
    /// </summary>
    static LatestRun Run(int number, StageStatus status, string reason = "individualCI") => new()
    {
        BuildNumber = $"1.4.{number}",
        BuildTitle = "Improve checkout validation",
        TriggerReason = reason,
        Branch = "main",
        BusyOn = status == StageStatus.Busy ? "running" : status == StageStatus.Done ? "success" : "failed",
        Status = status,
        EstimatedFinish = status == StageStatus.Busy ? DateTimeOffset.UtcNow.AddMinutes(7) : null,
        Url = "https://dev.azure.com/"
    };
}
