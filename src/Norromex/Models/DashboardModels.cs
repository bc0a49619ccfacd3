/*
 * View models for the dashboard: one DashboardRow per application, holding its latest and recent
 * runs, one EnvCell per environment and the approvals waiting on them. Display strings, glyphs and
 * colours are worked out on each read from a StageStatus and a few stored fields, so most values
 * are init-only. LatestRun is the one type that raises change notifications. UpdateCountdown must
 * be called with the current time to refresh Countdown, which bindings then pick up through
 * PropertyChanged. BuildNotification and ApprovalTarget are immutable records for a deployment or
 * a pending approval tied to its EnvCell.
 */
using System.ComponentModel;

namespace Norromex.Models;

public sealed class DashboardRow {
    public required string Application { get; init; }
    public required string PipelineUrl { get; init; }
    public LatestRun? LatestRun { get; init; }
    public IReadOnlyList<LatestRun> RecentRuns { get; init; } = Array.Empty<LatestRun>();
    public IReadOnlyList<EnvCell> Cells { get; init; } = Array.Empty<EnvCell>();
    public IReadOnlyList<BuildNotification> PendingApprovals { get; init; } = Array.Empty<BuildNotification>();
    /// <summary>
    /// Drops each run whose Url and BuildNumber both equal the latest run's, then keeps the last
    /// four in RecentRuns' order. For example, six recent runs that include the latest leave five,
    /// and the final four of those are returned. With no latest run the result is empty.
    /// </summary>
    public IReadOnlyList<LatestRun> EarlierRuns
        => LatestRun is null ? [] : RecentRuns
            .Where(r => r.Url != LatestRun.Url || r.BuildNumber != LatestRun.BuildNumber)
            .TakeLast(4)
            .ToList();
    /// <summary>
    /// Approvals are matched to cells by EnvironmentName, not by display label. The value is true
    /// as soon as one pending approval names an environment that no cell in this row has.
    /// </summary>
    public bool HasUnmappedApprovals
        => PendingApprovals.Any(n => !Cells.Any(c => c.EnvironmentName == n.Cell.EnvironmentName));
    public string UnmappedApprovalToolTip
        => "Approvals are waiting on stages that are not mapped to the selected environments.";
}

public sealed class LatestRun : INotifyPropertyChanged {
    private string _countdown = "";
    public event PropertyChangedEventHandler? PropertyChanged;
    public required string BuildNumber { get; init; }
    public string BuildTitle { get; init; } = "";
    public string TitleSuffix => string.IsNullOrEmpty(BuildTitle) ? "" : " · " + BuildTitle;
    public string TriggerReason { get; init; } = "";
    public string TriggerIconPath => BuildTriggerIcon.Path(TriggerReason);
    public string TriggerToolTip => "Build trigger: " + BuildTriggerIcon.Description(TriggerReason);
    public required string Branch { get; init; }
    public required string Url { get; init; }
    public string Author { get; init; } = "";
    public required string BusyOn { get; init; }
    public StageStatus Status { get; init; }
    public DateTimeOffset? QueuedAt { get; init; }
    public DateTimeOffset? EstimatedFinish { get; init; }
    public string QueuedSummary
        => QueuedAt is not { } queuedAt ? "" : $"Queued {queuedAt.LocalDateTime:yyyy-MM-dd HH:mm}";

    public string Countdown => _countdown;
    public void UpdateCountdown(DateTimeOffset now) {
        // A countdown exists only while the run is Busy and has an estimated finish. Seconds are
        // rounded up and clamped at zero, so an overdue run shows [00:00].
        long? seconds = EstimatedFinish is { } finish && Status == StageStatus.Busy
            ? Math.Max(0, (long)Math.Ceiling((finish - now).TotalSeconds))
            : null;
        // Formats minutes and seconds, so 125 seconds gives " [02:05]". Minutes are not capped, so
        // 6000 seconds gives " [100:00]".
        string next = seconds is { } s ? $" [{s / 60:00}:{s % 60:00}]" : "";
        // Returning early when the text is unchanged keeps repeated calls within the same
        // displayed second from notifying bindings.
        if (next == _countdown) return;
        _countdown = next;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Countdown)));
    }

    /// <summary>
    /// A new indicator is created on every read, labelled so its tooltip reads, for example,
    /// "Latest run: busy".
    /// </summary>
    public StageIndicator Indicator => new() { Environment = "Latest run", Status = Status };
    public string ToolTip => $"Run #{BuildNumber}{TitleSuffix} ({Branch}): {BusyOn}\n{TriggerToolTip}";
}

public sealed class StageIndicator {
    public required string Environment { get; init; }
    public required StageStatus Status { get; init; }
    /// <summary>
    /// The default arm covers NotStarted and any status not listed, so skipped stages share the
    /// same text.
    /// </summary>
    public string ToolTip => Environment + ": " + Status switch {
        StageStatus.Done => "done",
        StageStatus.Busy => "busy",
        StageStatus.Failed => "failed",
        StageStatus.Cancelled => "cancelled",
        StageStatus.AwaitingApproval => "awaiting approval",
        _ => "not started / skipped",
    };
    /// <summary>
    /// Busy and AwaitingApproval share one glyph and differ only in Fill.
    /// </summary>
    public string Glyph => Status switch {
        StageStatus.Done => "\uE73E",           // CheckMark
        StageStatus.Busy => "\uE823",
        StageStatus.Failed => "\uE711",         // Cancel
        StageStatus.Cancelled => "\uE738",
        StageStatus.AwaitingApproval => "\uE823",
        _ => "\uE76C",
    };

    public string Fill => Status switch {
        StageStatus.Done => "#55A362",
        StageStatus.Busy => "#0078D4",
        StageStatus.Failed => "#CD4A45",
        StageStatus.Cancelled => "#888888",
        StageStatus.AwaitingApproval => "#B77914",
        _ => "Transparent",
    };
    /// <summary>
    /// A NotStarted indicator draws as an outline: Fill is Transparent, and both Foreground and
    /// Stroke use #888888. Every other status strokes with its own Fill.
    /// </summary>
    public string Foreground => Status == StageStatus.NotStarted ? "#888888" : "White";
    public string Stroke => Status == StageStatus.NotStarted ? "#888888" : Fill;

}
public sealed record BuildNotification(
    string Application,
    string Environment,
    EnvCell Cell,
    string? ApprovalKey = null
) {
    public ApprovalTarget? Target { get; init; }
    /// <summary>
    /// A null ApprovalKey marks a plain deployment notice, whose message is the cell's DeployedBy.
    /// Any non-null key, even an empty one, makes it an approval notice.
    /// </summary>
    public string Message => ApprovalKey is null ? Cell.DeployedBy : "Awaiting approval";
}
public sealed record ApprovalTarget(
    int BuildId,
    int DefinitionId,
    string SourceBranch,
    DateTimeOffset QueuedAt,
    string Stage,
    string Environment,
    IReadOnlyList<string> ApprovalIds
);

/// <summary>One application × environment cell.</summary>
public sealed class EnvCell {
    private LatestRun? _hoverRun;
    /// <summary>
    /// Shared default instance with an empty EnvironmentName, HasData false and no Indicator.
    /// </summary>
    public static readonly EnvCell Empty = new();

    public string EnvironmentName { get; init; } = "";
    public string EnvironmentDisplayName { get; set; } = "";
    public string EnvironmentLabel
        => string.IsNullOrWhiteSpace(EnvironmentDisplayName) ? EnvironmentName : EnvironmentDisplayName;
    /// <summary>
    /// Built on first read and then cached, so an EnvironmentDisplayName assigned later does not
    /// reach this BusyOn. A cell without an indicator reports NotStarted, with BusyOn such as "Prod
    /// · Not started".
    /// </summary>
    public LatestRun HoverRun => _hoverRun ??= new LatestRun {
        BuildNumber = BuildNumber, BuildTitle = BuildTitle, Branch = Branch,
        Author = DeployedBy, Url = BuildUrl, TriggerReason = TriggerReason,
        Status = Indicator?.Status ?? StageStatus.NotStarted,
        BusyOn = $"{EnvironmentLabel} · {Indicator?.Status.ToString() ?? "Not started"}",
    };
    public IReadOnlyList<BuildNotification> PendingApprovals { get; set; } = Array.Empty<BuildNotification>();
    public bool HasPendingApprovals => PendingApprovals.Count > 0;
    /// <summary>
    /// Exactly one approval shows its build number, as in "Approval · #123". Any other count, zero
    /// included, uses the plural form, such as "3 approvals waiting".
    /// </summary>
    public string ApprovalSummary => PendingApprovals.Count == 1
        ? "Approval · #" + PendingApprovals[0].Cell.BuildNumber
        : $"{PendingApprovals.Count} approvals waiting";
    public string ApprovalToolTip => string.Join("\n", PendingApprovals.Select(n =>
        $"{n.Environment}: build #{n.Cell.BuildNumber}{n.Cell.TitleSuffix} awaiting approval")) +
        "\nThe deployment shown above remains the current deployment.";
    /// <summary>
    /// Without approvals this is just the build summary. With approvals, the summary and a blank
    /// line come before the approval lines only when the cell HasData.
    /// </summary>
    public string CellToolTip => !HasPendingApprovals ? BuildSummary :
        (HasData ? BuildSummary + "\n\n" : "") + ApprovalToolTip;

    public string TriggerReason { get; init; } = "";
    public string Branch { get; init; } = "";
    public string BuildNumber { get; init; } = "";
    public string BuildTitle { get; init; } = "";
    public string TitleSuffix => string.IsNullOrEmpty(BuildTitle) ? "" : " · " + BuildTitle;
    public string DeployedBy { get; init; } = "";
    public string BuildUrl { get; init; } = "";
    public string TriggerIconPath => BuildTriggerIcon.Path(TriggerReason);
    public string TriggerToolTip => "Build trigger: " + BuildTriggerIcon.Description(TriggerReason);

    public bool HasData { get; init; }
    public int BuildId { get; init; }
    public bool IsChanged { get; set; }
    public DateTime DeployedOn { get; init; }
    public string BuildSummary => Branch + " #" + BuildNumber + TitleSuffix;
    public StageIndicator? Indicator { get; init; }
    public string? LastSuccessful { get; init; }
    /// <summary>
    /// When Indicator is null, its null tooltip concatenates as empty, leaving only the
    /// last-successful line or an empty string.
    /// </summary>
    public string StatusToolTip
        => Indicator?.ToolTip + (LastSuccessful is null ? "" : "\nLast successful: " + LastSuccessful);
    public string DeployedByShort {
        get {
            // Empty entries are removed, so each part has a first character. Words that do not
            // start with a letter, such as "(team)", are dropped.
            var parts = DeployedBy.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Where(p => char.IsLetter(p[0])).ToArray();
            // With no usable words, DeployedBy is returned unchanged. One word is returned as is.
            // With more, the first word is kept plus the initial of the second, so "first second
            // (team)" gives "first s.".
            return parts.Length switch { 0 => DeployedBy, 1 => parts[0], _ => $"{parts[0]} {parts[1][0]}." };
        }
    }

    public BranchKind BranchKind {
        get {
            // "master" and "main" must match exactly and with case, while the "release" and "r/"
            // prefixes ignore case. A full ref such as "refs/heads/main", or an empty branch,
            // falls to Other.
            return Branch switch {
                "master" or "main" => BranchKind.Main,
                not null when Branch.StartsWith("release", StringComparison.OrdinalIgnoreCase) => BranchKind.Release,
                not null when Branch.StartsWith("r/", StringComparison.OrdinalIgnoreCase) => BranchKind.Release,
                _ => BranchKind.Other,
            };
        }
    }
}
