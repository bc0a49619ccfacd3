/*
 * Approves the pending approvals of one selected pipeline run, then cancels older runs that wait
 * at the same point. Older picks the candidates from the rows on display. StillWaiting re-reads
 * live build and approval state, so rows that have gone stale are skipped. ApproveAsync checks the
 * selection first, approves it, and cancels only the candidates that still wait afterwards. It
 * returns the IDs of those cancelled runs.
 */
using System.Text.Json.Serialization;
using Norromex.Models;

namespace Norromex.Services;

public sealed class PipelineApprovalService
{
    private readonly AzureDevOpsClient Client;
    private readonly string Project;

    public PipelineApprovalService(AzureDevOpsClient client, string project)
    {
        Client = client;
        Project = project;
    }

    /// <summary>
    /// The project name is escaped so that spaces or other reserved characters in it stay inside
    /// one path segment.
    /// </summary>
    private string Api => Client.BaseUrl + "/" + Uri.EscapeDataString(Project) + "/_apis";

    /// <summary>
    /// A run counts as older only if definition, branch, stage and environment all match and it was
    /// queued strictly earlier. MinValue marks an unknown queue time, so those rows are skipped.
    /// For example, with the selection queued at 10:00, rows queued at 09:00 and 11:00 leave only
    /// 09:00.
    /// </summary>
    public static List<ApprovalTarget> Older(
        ApprovalTarget selected,
        IEnumerable<ApprovalTarget> candidates)
        => candidates
            .Where(c => c.BuildId != selected.BuildId &&
                        c.DefinitionId == selected.DefinitionId &&
                        c.SourceBranch == selected.SourceBranch &&
                        c.Stage == selected.Stage &&
                        c.Environment == selected.Environment &&
                        c.QueuedAt != DateTimeOffset.MinValue &&
                        c.QueuedAt < selected.QueuedAt)
            .DistinctBy(c => c.BuildId)
            .OrderBy(c => c.QueuedAt)
            .ToList();

    private async Task<bool> StillWaiting(ApprovalTarget target, CancellationToken ct)
    {
        var build = (await Client.GetAsync<Build>(
            $"{Api}/build/builds/{target.BuildId}?api-version=7.1", ct)).Item1;
        // Any change to the build since the row was read means the row is stale.
        if (build.Definition?.Id != target.DefinitionId ||
            build.SourceBranch != target.SourceBranch ||
            build.QueueTime != target.QueuedAt ||
            build.Status != "inProgress")
            return false;
        // An empty ID list would make the All check below true by default.
        if (target.ApprovalIds.Count == 0) return false;
        var response = (await Client.GetAsync<ApiList<Approval>>(
            Api + "/pipelines/approvals?approvalIds=" +
            string.Join(",", target.ApprovalIds.Select(Uri.EscapeDataString)) +
            "&api-version=7.1", ct)).Item1;
        return target.ApprovalIds.All(id =>
            response.Value.Any(a => a.Id == id && a.Status == "pending"));
    }

    public async Task<IReadOnlyList<int>> ApproveAsync(
        ApprovalTarget selected,
        IReadOnlyList<ApprovalTarget> displayed,
        CancellationToken ct = default)
    {
        if (!await StillWaiting(selected, ct))
            throw new InvalidOperationException("This approval changed. Refresh and select the build again.");
        var candidates = Older(selected, displayed); var ready = new List<ApprovalTarget>();
        // Candidates are collected before approving, because approving the selection may release
        // or change their waits.
        foreach (var candidate in candidates) if (await StillWaiting(candidate, ct)) ready.Add(candidate);
        var patch = selected.ApprovalIds.Select(id => new { approvalId = id, status = "approved", comment = "Approved from Norromex" }).ToArray();
        var response = (await Client.PatchAsync<ApiList<Approval>>(Api + "/pipelines/approvals?api-version=7.1", patch, ct)).Item1;
        // Throwing here, before any cancellation, leaves every older run untouched.
        if (!selected.ApprovalIds.All(id => response.Value.Any(a => a.Id == id && a.Status == "approved")))
            throw new InvalidOperationException("Approval submitted, but Azure DevOps still requires approval or other checks. Older pipelines were kept. Refresh to see the current status.");
        var cancelled = new List<int>();
        foreach (var candidate in ready)
        {
            // A run is checked again because approving took time and its state may have moved.
            if (!await StillWaiting(candidate, ct)) continue;
            try {
                await Client.PatchAsync<Build>($"{Api}/build/builds/{candidate.BuildId}?api-version=7.1", new { status = "cancelling" }, ct);
                cancelled.Add(candidate.BuildId);
            } catch(Exception ex) when(ex is not OperationCanceledException) { throw new InvalidOperationException($"Build approved, but cancellation of run {candidate.BuildId} failed. Refresh to review the remaining waits. {ex.Message}", ex); }
        }
        return cancelled;
    }
}
