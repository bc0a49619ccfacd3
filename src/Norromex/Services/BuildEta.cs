using Norromex.Models;

namespace Norromex.Services;

public static class BuildEta
{
    /// <summary>When this build is expected to end. Derived from the median duration
    /// of the same pipeline's recent completed builds. Returns null with too little
    /// history or when the build is not in progress.</summary>
    public static DateTimeOffset? Estimate(Build current, IEnumerable<Build> history)
    {
        // Only queued or running builds get an estimate; completed builds return null.
        if (current.Status is not ("inProgress" or "notStarted"))
            return null;
        // Only successful builds whose times are present and ordered (queued <= started <
        // finished) count, newest ten first, so negative durations never enter the median.
        var recent = history
            .Where(b => b.Id != current.Id && b.Definition?.Id == current.Definition?.Id
                     && b.Status == "completed" && b.Result == "succeeded"
                     && b.StartTime is { } s && b.FinishTime is { } f && f > s
                     && b.QueueTime is { } q && q <= s)
            .OrderByDescending(b => b.FinishTime).Take(10).ToList();
        // Builds of the same branch are the better estimate when there are enough of them.
        var sameBranch = recent.Where(b => b.SourceBranch == current.SourceBranch).ToList();
        // Builds from the same branch are used only when there are at least three; otherwise the
        // pipeline-wide set is kept.
        if (sameBranch.Count >= 3) recent = sameBranch;
        if (recent.Count < 3)
            return null;
        var duration = Median(recent.Select(b => b.FinishTime!.Value - b.StartTime!.Value));
        // Already started: expected to finish one median duration after starting.
        if (current.StartTime is { } began)
            return began + duration;
        if (current.QueueTime is not { } queued)
            return null;
        // When not yet started, the estimate adds the typical wait from queueing to starting, e.g.
        // queued 10:00 + 2 min lag + 15 min run = 10:17.
        var queueLag = Median(recent.Select(b => b.StartTime!.Value - b.QueueTime!.Value));
        return queued + queueLag + duration;
    }

    /// <summary>
    /// Callers must pass at least one value; an empty sequence throws an index error.
    /// </summary>
    internal static TimeSpan Median(IEnumerable<TimeSpan> times)
    {
        var sorted = times.Select(t => t.Ticks).Order().ToArray();
        // Even counts average the two middle values as low + (high - low) / 2, avoiding tick
        // overflow; e.g. 4 and 8 minutes give 6.
        return TimeSpan.FromTicks(sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : sorted[sorted.Length / 2 - 1] + (sorted[sorted.Length / 2] - sorted[sorted.Length / 2 - 1]) / 2);
    }
}
