/*
 * Builds approval notifications for the running builds of the chosen applications. It maps the
 * applications to their pipeline definitions, pages through in-progress builds in batches, and
 * reads each build's timeline in parallel to collect approval ids per stage. It then fetches all
 * of those approvals in one batched pass and keeps only the stages that still have a pending one.
 * Each kept stage becomes a BuildNotification with an ApprovalTarget. The environment for a stage
 * comes from the configured stage names first, and from the cached deployment history second.
 */
using System.Collections.Concurrent;
using Norromex.Models;

namespace Norromex.Services;

public sealed partial class DeploymentService
{
    /// <summary>
    /// One notification for each stage of a running build of the named applications that waits
    /// for approval: at least one of the stage's approvals is pending.
    /// </summary>
    private async Task<List<BuildNotification>> LoadPendingApprovalsAsync(Dictionary<string, int> definitions, List<string> appNames, DeploymentCache cache, CancellationToken ct)
    {
        // Application name per definition id; the first name wins when several share an id.
        Dictionary<int, string> applications = new();
        foreach (string app in appNames)
        {
            // GetValueOrDefault gives 0 for a name with no definition, so this test skips unknown
            // applications as well as non-positive ids.
            if (definitions.GetValueOrDefault(app) > 0)
            {
                applications.TryAdd(definitions[app], app);
            }
        }

        List<Build> running = new();
        // Definition ids go into the query string in batches of BatchSize, which keeps each URL
        // bounded.
        foreach (int[] chunk in applications.Keys.Chunk(BatchSize))
        {
            string? continuationToken = null;
            do
            {
                string pageUrl = ApiBase + "/build/builds?definitions=" + string.Join(",", chunk) + "&statusFilter=inProgress&api-version=7.1";
                if (continuationToken != null)
                {
                    pageUrl += "&continuationToken=" + Uri.EscapeDataString(continuationToken);
                }
                (ApiList<Build> page, continuationToken) = await client.GetAsync<ApiList<Build>>(pageUrl, ct);
                // Only builds whose definition is one of the mapped ids are kept, so the later
                // definition lookups always succeed.
                running.AddRange(page.Value.Where(b => b.Definition != null && applications.ContainsKey(b.Definition.Id)));
                // An empty page ends paging even when a token comes back, so a server that keeps
                // returning the same empty page cannot loop forever.
                continuationToken = page.Value.Count == 0 ? null : continuationToken;
            }
            while (continuationToken != null);
        }
        // Builds are deduplicated by id so each one's timeline is read only once and yields one
        // notification per stage.
        running = running.DistinctBy(b => b.Id).ToList();
        // This fills _buildTitles, which is read below when building each cell.
        await LoadBuildTitlesAsync(running, ct);

        // A concurrent dictionary is needed because the parallel loop below writes to it from
        // several tasks at once.
        ConcurrentDictionary<(Build Build, string Stage), List<string>> approvalIdsPerStage = new();
        await Parallel.ForEachAsync(running, new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct }, async (build, token) =>
        {
            Timeline? timeline = await GetTimelineAsync(build.Id, token);
            foreach (string stage in timeline?.Records.Where(r => r.Type == "Stage" && r.Identifier != null).Select(r => r.Identifier!) ?? [])
            {
                List<string> approvalIds = GetApprovalIds(timeline, stage);
                if (approvalIds.Count > 0)
                {
                    approvalIdsPerStage[(build, stage)] = approvalIds;
                }
            }
        });
        // All approval ids from every build and stage are loaded together, so the API is called
        // per batch rather than per stage.
        Dictionary<string, Approval> approvals = await LoadApprovalsAsync(approvalIdsPerStage.Values.SelectMany(ids => ids), ct);

        List<BuildNotification> notifications = new();
        // Ordering by build id gives the notifications a stable order across builds, whatever
        // order the parallel loop finished in.
        foreach (((Build build, string stage), List<string> approvalIds) in approvalIdsPerStage.OrderBy(entry => entry.Key.Build.Id))
        {
            // An id missing from the loaded approvals has a null status, so it never counts as
            // pending. The status match ignores case.
            List<string> pending = approvalIds.Where(id => string.Equals(approvals.GetValueOrDefault(id)?.Status, "pending", StringComparison.OrdinalIgnoreCase)).ToList();
            if (pending.Count == 0)
            {
                continue;
            }
            int definitionId = build.Definition!.Id;
            // The environment whose configured stages name this stage, else the one whose history
            // holds a deployment of this pipeline through this stage (the key Merge writes).
            EnvironmentSelection? environment = config.SelectedEnvironments.FirstOrDefault(e => config.Stages.GetValueOrDefault(e.Name)?.Contains(stage, StringComparer.OrdinalIgnoreCase) == true)
                ?? config.SelectedEnvironments.FirstOrDefault(e => cache.Environments.GetValueOrDefault(e.Id)?.Latest.ContainsKey($"{definitionId}|{stage.ToLowerInvariant()}") == true);
            // When no environment matches, the stage name serves as both the environment name and
            // the label.
            string environmentName = environment?.Name ?? stage;
            string label = environment?.Label ?? stage;
            EnvCell cell = new()
            {
                EnvironmentName = environmentName,
                HasData = true,
                BuildId = build.Id,
                BuildNumber = build.BuildNumber ?? build.Id.ToString(),
                Branch = ShortenBranch(build.SourceBranch),
                BuildTitle = _buildTitles.GetValueOrDefault(build.Id) ?? "",
                DeployedBy = build.RequestedFor?.DisplayName ?? "",
                BuildUrl = BuildResultsUrl(build.Id),
                TriggerReason = build.Reason ?? "",
                Indicator = new StageIndicator { Environment = label, Status = StageStatus.AwaitingApproval }
            };
            // The key "{build id}|{stage}" identifies one stage of one build, for example
            // "203|DeployProd".
            notifications.Add(new BuildNotification(applications[definitionId], label, cell, $"{build.Id}|{stage}")
            {
                Target = new ApprovalTarget(build.Id, definitionId, build.SourceBranch ?? "", build.QueueTime ?? DateTimeOffset.MinValue, stage, environmentName, pending)
            });
        }
        return notifications;
    }

    /// <summary>The approvals with these ids, with their steps, in batches of <see cref="BatchSize" />.</summary>
    private async Task<Dictionary<string, Approval>> LoadApprovalsAsync(IEnumerable<string> approvalIds, CancellationToken ct)
    {
        Dictionary<string, Approval> approvals = new(StringComparer.OrdinalIgnoreCase);
        // Ids are deduplicated before batching. The dictionary's case-insensitive keys then merge
        // ids that differ only in case, with the later one winning.
        foreach (string[] chunk in approvalIds.Distinct().Chunk(BatchSize))
        {
            string url = ApiBase + "/pipelines/approvals?approvalIds=" + string.Join(",", chunk) + "&$expand=steps&api-version=7.1";
            (ApiList<Approval> page, _) = await client.GetAsync<ApiList<Approval>>(url, ct);
            foreach (Approval approval in page.Value)
            {
                approvals[approval.Id] = approval;
            }
        }
        return approvals;
    }
}
