/*
 * Renders plain-text tables for the overview and approvals commands. Print writes one row per
 * pipeline that has data or pending approvals in at least one environment, with one column per
 * environment filled in by CellSummary. It then lists approvals whose environment has no column.
 * PrintApprovals lists pending builds newest first, and both methods go through PrintTable, which
 * pads each column to its widest entry.
 */
using Norromex.Models;

internal static class Overview
{
    public static void Print(TextWriter output, string project, IReadOnlyList<string> environments, IReadOnlyList<DashboardRow> rows)
    {
        output.WriteLine("Norromex overview | " + project);
        if (environments.Count == 0)
        {
            output.WriteLine("No environments visible.");
            return;
        }
        // Rows with neither data nor pending approvals in any cell are dropped. Single requires
        // each row to hold exactly one cell for every listed environment name, and it throws
        // otherwise.
        var entries = rows.Where(row => row.Cells.Any(cell => cell.HasData || cell.HasPendingApprovals))
            .Select(row => new[] { row.Application }.Concat(environments.Select(environment => CellSummary(row.Cells.Single(item => item.EnvironmentName == environment)))).ToArray());
        PrintTable(output, ["PIPELINE", .. environments], entries);
        // Approvals whose environment is not a column would not appear in the table, so they are
        // printed after it.
        var unknown = rows.SelectMany(row => row.PendingApprovals).Where(item => !environments.Contains(item.Cell.EnvironmentName)).ToList();
        if (unknown.Count > 0) { output.WriteLine(); PrintApprovals(output, "unknown environment", unknown); }
    }

    internal static string CellSummary(EnvCell cell)
    {
        if (cell == null) return "-";
        // When the latest stage is Done, the current build is the last success. Otherwise
        // LastSuccessful is shown, or "-". For example, "main #42" and a next of "main #43
        // deploying" give "main #42 > main #43 deploying".
        var last = cell.Indicator?.Status == StageStatus.Done ? Build(cell) : cell.LastSuccessful ?? "-";
        var next = Next(cell);
        return next == "-" ? last : last + " > " + next;
    }

    private static string Next(EnvCell cell)
    {
        var items = new List<string>();
        if (cell.HasData && cell.Indicator?.Status != StageStatus.Done)
            items.Add(Build(cell) + " " + (cell.Indicator?.Status switch { StageStatus.Busy => "deploying", StageStatus.Failed => "failed", StageStatus.Cancelled => "cancelled", StageStatus.AwaitingApproval => "waiting for approval", _ => "status unknown" }));
        // An approval that the cell's own AwaitingApproval status already reports for the same
        // build is skipped. The rest are ordered newest first by queue time, then by build id.
        // Only the first is named and the others are counted, so three give "#17 awaiting approval
        // (+2 more)".
        var other = cell.PendingApprovals.Where(item => item.Cell.BuildId != cell.BuildId || cell.Indicator?.Status != StageStatus.AwaitingApproval).OrderByDescending(item => item.Target?.QueuedAt).ThenByDescending(item => item.Cell.BuildId).ToList();
        if (other.Count > 0) items.Add("#" + other[0].Cell.BuildNumber + " awaiting approval" + (other.Count > 1 ? $" (+{other.Count - 1} more)" : ""));
        return items.Count == 0 ? "-" : string.Join(", ", items);
    }

    /// <summary>
    /// TrimStart removes the leading space when the branch is empty, which gives "#42".
    /// </summary>
    private static string Build(EnvCell cell) => (cell.Branch + " #" + cell.BuildNumber).TrimStart();

    public static void PrintApprovals(TextWriter output, string environment, IReadOnlyList<BuildNotification> pending)
    {
        if (pending.Count == 0)
        {
            output.WriteLine("No mapped builds waiting for approval in " + environment + ".");
            return;
        }
        output.WriteLine("Waiting approvals | " + environment);
        PrintTable(output, ["BUILD ID", "DATE TIME (LOCAL)", "PIPELINE", "BUILD", "BRANCH", "STAGE", "AUTHOR"],
            pending.OrderByDescending(item => item.Target?.QueuedAt).Select(item =>
                new[] { item.Cell.BuildId.ToString(), item.Target is { } target && target.QueuedAt != DateTimeOffset.MinValue ? target.QueuedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : "-", item.Application, item.Cell.BuildNumber, item.Cell.Branch, item.Target?.Stage ?? "", item.Cell.DeployedBy }));
    }

    private static void PrintTable(TextWriter output, string[] headings, IEnumerable<string[]> entries)
    {
        // The heading row counts toward the column widths, and each entry needs at least as many
        // cells as there are headings. The last column is left unpadded.
        var lines = entries.Prepend(headings).ToList();
        var widths = headings.Select((_, index) => lines.Max(line => line[index].Length)).ToArray();
        foreach (var line in lines) output.WriteLine("  " + string.Join("  ", line.Select((value, index) => index == widths.Length - 1 ? value : value.PadRight(widths[index]))));
    }
}
