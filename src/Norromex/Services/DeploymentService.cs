using System.Collections.Concurrent;
using Norromex.Models;

namespace Norromex.Services;

/// <summary>
/// Loads the dashboard from the deployment history and build logs that Azure DevOps
/// already keeps server side. Because the deployment history is bounded by retention
/// anyway, it is synced incrementally into <see cref="DeploymentCache" />: every run
/// only downloads what appeared on an environment since the last one, and the
/// aggregation runs locally. Builds are still fetched when a column is displayed,
/// the timeline only while a stage is running, and build titles are memoised as well.
/// </summary>
public sealed partial class DeploymentService
{
    // Continuation tokens address
    // progress instead of position.
    // Re-reading 6 hours before the
    // last sync covers late arrivals
    // without refetching the lot.
    private static readonly TimeSpan SyncOverlap = TimeSpan.FromHours(6);

    private AzureDevOpsClient client;
    private DashboardConfig config;
    private bool useCache;
    /// <summary>
    /// Maximum number of ids joined into one build or approval query.
    /// </summary>
    private const int BatchSize = 50;
    /// <summary>
    /// Holds null for builds whose timeline request failed.
    /// </summary>
    private readonly ConcurrentDictionary<int, Timeline?> _timelines = new();
    private readonly ConcurrentDictionary<int, string> _buildTitles = new();

    private readonly List<int> _environmentIds;
    private readonly Dictionary<int, string> _environmentColumns;

    public DeploymentService(AzureDevOpsClient client, DashboardConfig config, bool useCache = true)
    {
        this.client = client;
        this.config = config;
        this.useCache = useCache;
        _environmentIds = config.EnvironmentIds.ToList();
        _environmentColumns = new();
    }

    // Project "My Project" -> "My%20Project"
    private string ProjectSegment => Uri.EscapeDataString(config.Project);
    private string ApiBase => $"{client.BaseUrl}/{ProjectSegment}/_apis";
    private string BuildResultsUrl(int buildId) => $"{client.BaseUrl}/{ProjectSegment}/_build/results?buildId={buildId}&view=results";

    /// <summary>Loads one dashboard row per application, with a cell per configured environment.</summary>
    public async Task<List<DashboardRow>> LoadAsync(IProgress<string> progress, CancellationToken ct = default)
    {
        DeploymentCache cache = useCache
            ? DeploymentCache.Load(config.Organization, config.Project)
            : new DeploymentCache { Organization = config.Organization, Project = config.Project };
        foreach (KeyValuePair<int, string> title in cache.BuildTitles)
        {
            _buildTitles[title.Key] = title.Value;
        }

        await DiscoverEnvironmentsAsync(progress, ct);
        await SyncDeploymentsAsync(cache, progress, ct);
        (Dictionary<(string App, string Environment), EnvironmentDeploymentRecord> latest, Dictionary<(string App, string Environment), EnvironmentDeploymentRecord> latestSucceeded) = SelectLatest(cache);

        // Precedence: ids cached from earlier name lookups, overwritten by configured PipelineIds,
        // then ids seen in the deployment history.
        Dictionary<string, int> definitions = new(cache.DefinitionIds, StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, int> entry in config.PipelineIds)
        {
            definitions[entry.Key] = entry.Value;
        }
        // Pipelines seen in the deployment history map to their definition id as well.
        foreach (EnvironmentDeploymentRecord record in cache.Environments.Values.SelectMany(e => e.Latest.Values))
        {
            definitions[PipelineName(record.Definition)] = record.Definition.Id;
        }
        List<string> appNames = config.GetApplicationNames() ?? latest.Keys.Select(k => k.App).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        foreach (string app in appNames)
        {
            if (!definitions.ContainsKey(app))
            {
                // Lookup by name;
                // only ids that
                // were found are
                // cached.
                definitions[app] = await FindDefinitionIdAsync(app, ct) ?? 0;
                if (definitions[app] > 0)
                {
                    cache.DefinitionIds[app] = definitions[app];
                }
            }
        }

        // Only builds that aren't cached yet, or are cached
        // without details, are fetched.
        List<int> buildIds = latest.Values.Concat(latestSucceeded.Values).Select(r => r.Owner.Id).Distinct().Where(id => !cache.Builds.TryGetValue(id, out Build? cachedBuild) || string.IsNullOrWhiteSpace(cachedBuild.Reason)).ToList();
        if (buildIds.Count > 0)
        {
            progress.Report($"Loading {buildIds.Count} builds...");
            await LoadBuildsAsync(buildIds, cache, ct);
        }

        // The deployment record references a build as its owner, but only
        // carries the build number.
        progress.Report("Loading build titles...");
        // Only the builds of the newest records get titles here; last-successful builds get none.
        await LoadBuildTitlesAsync(latest.Values.Select(r => cache.Builds.GetValueOrDefault(r.Owner.Id)).OfType<Build>(), ct);

        progress.Report("Resolving deployment status...");
        Dictionary<string, CachedStage> stages = await LoadStagesAsync(latest.Values, cache, ct);

        progress.Report("Loading recent builds...");
        (Dictionary<int, LatestRun> latestRuns, Dictionary<int, IReadOnlyList<LatestRun>> recentRuns) = await GetRecentRunsAsync(appNames.Select(a => definitions[a]).Where(id => id > 0).Distinct().ToList(), ct);

        progress.Report("Checking environment approvals...");
        List<BuildNotification> pendingApprovals = await LoadPendingApprovalsAsync(definitions, appNames, cache, ct);

        // Writes the session memo, including titles loaded from the previous cache, back so it
        // survives to the next run.
        cache.BuildTitles = new(_buildTitles);
        if (useCache)
        {
            TrySave(cache);
        }

        List<DashboardRow> rows = new();
        // Names differing only in casing collapse into one row, sorted case-insensitively.
        foreach (string app in appNames.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(a => a, StringComparer.OrdinalIgnoreCase))
        {
            int definitionId = definitions[app];
            rows.Add(new DashboardRow
            {
                Application = app,
                PipelineUrl = definitionId > 0 ? $"{client.BaseUrl}/{ProjectSegment}/_build?definitionId={definitionId}" : client.BaseUrl + "/" + ProjectSegment + "/_build",
                LatestRun = latestRuns.GetValueOrDefault(definitionId),
                RecentRuns = recentRuns.GetValueOrDefault(definitionId) ?? [],
                PendingApprovals = pendingApprovals.Where(n => n.Application == app).ToList(),
                Cells = config.Environments.Select(env =>
                {
                    EnvCell cell = latest.TryGetValue((app, env), out EnvironmentDeploymentRecord? record)
                        ? CreateCell(record, latestSucceeded.GetValueOrDefault((app, env)), env, cache.Builds, stages)
                        : new EnvCell { EnvironmentName = env };
                    // Newest build first in each cell's approval list.
                    cell.PendingApprovals = pendingApprovals.Where(n => n.Application == app && n.Cell.EnvironmentName == env).OrderByDescending(n => n.Cell.BuildId).ToList();
                    // The configured label is shown when present; otherwise the environment name
                    // is.
                    cell.EnvironmentDisplayName = config.SelectedEnvironments.FirstOrDefault(e => e.Name == env)?.Label ?? env;
                    return cell;
                }).ToList()
            });
        }
        return rows;
    }

    private Task DiscoverEnvironmentsAsync(IProgress<string> progress, CancellationToken ct)
    {
        foreach (EnvironmentSelection selection in config.SelectedEnvironments)
        {
            _environmentColumns[selection.Id] = selection.Name;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only the environment id decides the column. An id without a configured selection yields
    /// null, and Take drops the record.
    /// </summary>
    private string? ResolveEnvironment(string stageName, int? environmentId = null) => environmentId is int environmentIdValue ? _environmentColumns.GetValueOrDefault(environmentIdValue) : null;

    /// <summary>
    /// Reads the deployment history to feed the incremental <paramref name="cache" />: environments
    /// already synced get only their new records (the API lists them newest first, so it stops at
    /// the last sync), environments added to the expression get a full scan.
    /// Per pipeline and stage only the newest record and the newest successful one are kept.
    /// </summary>
    private async Task SyncDeploymentsAsync(DeploymentCache cache, IProgress<string> progress, CancellationToken ct)
    {
        DateTimeOffset syncStart = DateTimeOffset.UtcNow;
        DateTimeOffset cutoff = syncStart.AddDays(-config.MaxAgeDays);
        int scanned = 0;

        foreach (int environmentId in _environmentIds)
        {
            // When the window was widened beyond
            // what was scanned before, the cached
            // records don't cover it and the
            // environment is rescanned. A day of
            // slack keeps this from happening on
            // every run.
            if (!cache.Environments.TryGetValue(environmentId, out EnvironmentCache? envCache) || envCache.ScannedSince > cutoff.AddDays(1))
            {
                envCache = new EnvironmentCache { ScannedSince = cutoff };
            }

            // Nothing synced yet: everything back to the cutoff is new.
            // Otherwise stop 6 hours before the last sync.
            bool fullScan = envCache.LastSyncedAt == default;
            // Worked example: last sync at 12:00 gives a stop point of 06:00. If the cutoff is
            // later than that, the cutoff wins, so nothing older than the window is read again.
            DateTimeOffset stopBefore = fullScan ? cutoff : Max(cutoff, envCache.LastSyncedAt - SyncOverlap);

            string? continuationToken = null;
            int scannedForEnvironment = 0;
            bool done = false;
            do
            {
                // The endpoint path and API version depend on how the client authenticates.
                string providerSegment = client.UsesPat ? "pipelines" : "distributedtask";
                string apiVersion = client.UsesPat ? "7.2-preview.1" : "7.1";
                string pageUrl = $"{ApiBase}/{providerSegment}/environments/{environmentId}/environmentdeploymentrecords?top=100&api-version={apiVersion}";
                if (continuationToken != null)
                {
                    pageUrl += $"&continuationToken={Uri.EscapeDataString(continuationToken)}";
                }
                (ApiList<EnvironmentDeploymentRecord> page, continuationToken) = await client.GetAsync<ApiList<EnvironmentDeploymentRecord>>(pageUrl, ct);
                foreach (EnvironmentDeploymentRecord record in page.Value)
                {
                    // Records come newest first, so the first one older than stopBefore ends this
                    // environment's scan. A record with neither start nor finish time compares as
                    // false here, so it is merged rather than ending the scan.
                    if ((record.StartTime ?? record.FinishTime) < stopBefore)
                    {
                        done = true;
                        break;
                    }
                    Merge(envCache, record);
                }
                scanned += page.Value.Count;
                scannedForEnvironment += page.Value.Count;
                progress.Report(fullScan ? $"Building local history (first run): {scanned} records..." : $"Fetching new deployments: {scanned} records...");
                // An empty page ends the loop even when the server still returns a continuation
                // token.
                done |= page.Value.Count == 0;
            }
            // Upper limit of records per environment to avoid accidental long runtimes
            while (!done && continuationToken != null && scannedForEnvironment < config.MaxDeploymentRecords);
            // This is the time taken before the first page was requested. Records that arrive
            // during the scan therefore fall after LastSyncedAt and are read on the next run.
            envCache.LastSyncedAt = syncStart;
            cache.Environments[environmentId] = envCache;
        }
    }

    /// <returns>The display name of the pipeline a record belongs to, via <see cref="DashboardConfig.PipelineIds" />.</returns>
    private string PipelineName(NamedRef definition) => config.PipelineIds.FirstOrDefault(p => p.Value == definition.Id).Key ?? definition.Name;

    /// <summary>Whether <paramref name="record" /> replaces <paramref name="existing" />: the same record or a newer one wins.</summary>
    internal static bool Wins(EnvironmentDeploymentRecord record, EnvironmentDeploymentRecord? existing)
    {
        // A record with the same id always wins, so a record re-read in the overlap window
        // replaces its older cached state, for example when it has since finished. Records with no
        // times count as MinValue and lose to any dated one.
        return existing == null || existing.Id == record.Id || (record.StartTime ?? record.FinishTime ?? DateTimeOffset.MinValue) > (existing.StartTime ?? existing.FinishTime ?? DateTimeOffset.MinValue);
    }

    private static void Merge(EnvironmentCache envCache, EnvironmentDeploymentRecord record)
    {
        if (record.Definition == null || record.Owner == null || record.StageName == null)
        {
            return;
        }

        // Lower-casing the stage name merges records whose stage names differ only in casing into
        // one slot.
        string key = $"{record.Definition.Id}|{record.StageName.ToLowerInvariant()}";
        if (Wins(record, envCache.Latest.GetValueOrDefault(key)))
        {
            envCache.Latest[key] = record;
        }
        // The newest successful record is kept apart from the newest record, so a failed
        // deployment can still show what last succeeded.
        if (string.Equals(record.Result, "succeeded", StringComparison.OrdinalIgnoreCase) && Wins(record, envCache.LatestSucceeded.GetValueOrDefault(key)))
        {
            envCache.LatestSucceeded[key] = record;
        }
    }

    /// <summary>Resolves each column's newest deployment (per application) from the cache.</summary>
    private (Dictionary<(string App, string Environment), EnvironmentDeploymentRecord> Latest, Dictionary<(string App, string Environment), EnvironmentDeploymentRecord> LatestSucceeded) SelectLatest(DeploymentCache cache)
    {
        // Application names as displayed (config, or the application name in the
        // deployment record)
        List<string>? names = config.GetApplicationNames();
        HashSet<string>? wanted = names == null ? null : new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);

        Dictionary<(string, string), EnvironmentDeploymentRecord> latest = new(new AppEnvComparer());
        Dictionary<(string, string), EnvironmentDeploymentRecord> latestSucceeded = new(new AppEnvComparer());

        void Take(Dictionary<(string App, string Environment), EnvironmentDeploymentRecord> target, EnvironmentDeploymentRecord record, int environmentId)
        {
            string? environment = ResolveEnvironment(record.StageName, environmentId);
            if (environment == null)
            {
                return;
            }
            // When applications are configured, pipelines not among them are dropped. When none
            // are configured, every pipeline found in the history gets a row.
            if (wanted != null && !wanted.Contains(PipelineName(record.Definition)))
            {
                return;
            }

            (string, string) key = (PipelineName(record.Definition), environment);
            // On equal times the record taken first stays, so the result depends on the order of
            // _environmentIds and of the cache values.
            if (!target.TryGetValue(key, out EnvironmentDeploymentRecord? existing) || (record.StartTime ?? record.FinishTime ?? DateTimeOffset.MinValue) > (existing.StartTime ?? existing.FinishTime ?? DateTimeOffset.MinValue))
            {
                target[key] = record;
            }
        }

        foreach (int environmentId in _environmentIds)
        {
            if (cache.Environments.TryGetValue(environmentId, out EnvironmentCache? envCache))
            {
                foreach (EnvironmentDeploymentRecord record in envCache.Latest.Values)
                {
                    Take(latest, record, environmentId);
                }
                foreach (EnvironmentDeploymentRecord record in envCache.LatestSucceeded.Values)
                {
                    Take(latestSucceeded, record, environmentId);
                }
            }
        }

        return (latest, latestSucceeded);
    }

    private async Task LoadBuildsAsync(List<int> buildIds, DeploymentCache cache, CancellationToken ct)
    {
        foreach (int[] chunk in buildIds.Chunk(BatchSize))
        {
            string url = $"{ApiBase}/build/builds?buildIds={string.Join(",", chunk)}&api-version=7.1";
            (ApiList<Build> page, _) = await client.GetAsync<ApiList<Build>>(url, ct);
            foreach (Build build in page.Value)
            {
                cache.Builds[build.Id] = build;
            }
        }
    }

    /// <summary>On failure (404/403) caches null to avoid hitting the endpoint twice.</summary>
    private async Task<Timeline?> GetTimelineAsync(int buildId, CancellationToken ct)
    {
        if (_timelines.TryGetValue(buildId, out Timeline? cached))
        {
            return cached;
        }

        Timeline? timeline;
        try
        {
            (timeline, _) = await client.GetAsync<Timeline>(ApiBase + "/build/builds/" + buildId + "/timeline?api-version=7.1", ct);
        }
        catch (HttpRequestException)
        {
            timeline = null;
        }
        // A failed request is memoised as null as well, so each build's timeline is requested at
        // most once per session, even when several stages or callers ask for it.
        return _timelines[buildId] = timeline;
    }

    /// <summary>
    /// Resolves every record's stage state from its build's timeline, cached per (build, stage).
    /// Final stage states are cached, so their timelines aren't fetched again.
    /// Also reads the stage's approvals to find who approved the deployment last.
    /// </summary>
    private async Task<Dictionary<string, CachedStage>> LoadStagesAsync(IEnumerable<EnvironmentDeploymentRecord> records, DeploymentCache cache, CancellationToken ct)
    {
        ConcurrentDictionary<string, CachedStage> stages = new();
        List<EnvironmentDeploymentRecord> missing = [];
        foreach (EnvironmentDeploymentRecord record in records)
        {
            string key = DeploymentCache.StageKey(record.Owner!.Id, record.StageName);
            if (cache.Stages.TryGetValue(key, out CachedStage? cached))
            {
                stages[key] = cached;
            }
            else
            {
                missing.Add(record);
            }
        }

        // Timeline + approvals per build. Cached for finished builds.
        ConcurrentDictionary<string, List<string>> approvalIdsPerStage = new();
        // The 6-way parallelism only covers timeline reads; approval lookups run afterwards in
        // batches.
        await Parallel.ForEachAsync(missing.GroupBy(r => r.Owner!.Id), new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct }, async (group, token) =>
        {
            Timeline? timeline = await GetTimelineAsync(group.Key, token);
            foreach (EnvironmentDeploymentRecord record in group)
            {
                string key = DeploymentCache.StageKey(group.Key, record.StageName);
                // Without a timeline, or without a matching stage in it, the status falls back to
                // the deployment record's own result.
                stages[key] = new CachedStage { Status = GetStageStatus(timeline, [record.StageName]) ?? StatusFromResult(record.Result) };
                List<string> approvalIds = GetApprovalIds(timeline, record.StageName);
                if (approvalIds.Count > 0)
                {
                    approvalIdsPerStage[key] = approvalIds;
                }
            }
        });

        // All approvals (pending and completed) with their steps in as few queries as possible -
        // the approver is part of the cached stage entry.
        Dictionary<string, Approval> approvals = await LoadApprovalsAsync(approvalIdsPerStage.Values.SelectMany(ids => ids), ct);
        foreach ((string key, List<string> approvalIds) in approvalIdsPerStage)
        {
            // The approver is the actual approver of the most recently modified approved step
            // across all of the stage's approvals. It stays null when none is approved, and
            // CreateCell then falls back to the build's requester.
            stages[key].Approver = approvalIds
                .Select(id => approvals.GetValueOrDefault(id))
                .Where(a => a != null)
                .SelectMany(a => a!.Steps)
                .Where(s => string.Equals(s.Status, "approved", StringComparison.OrdinalIgnoreCase) && s.ActualApprover?.DisplayName != null)
                .OrderByDescending(s => s.LastModifiedOn)
                .Select(s => s.ActualApprover!.DisplayName)
                .FirstOrDefault();
        }

        foreach ((string key, CachedStage stage) in stages)
        {
            // Only final states are persisted. Busy or not-started stages are resolved again from
            // a fresh timeline on the next run.
            if (stage.Status is StageStatus.Done or StageStatus.Failed or StageStatus.Cancelled)
            {
                cache.Stages[key] = stage;
            }
        }
        return new(stages);
    }

    /// <summary>The approvals with a checkpoint record below the deployment's stage record.</summary>
    private static List<string> GetApprovalIds(Timeline? timeline, string stageName)
    {
        TimelineRecord? stage = timeline?.Records.FirstOrDefault(r => r.Type == "Stage" && string.Equals(r.Identifier, stageName, StringComparison.OrdinalIgnoreCase));
        if (stage == null)
        {
            return [];
        }
        // Approval records hang below a Checkpoint record, which in turn hangs below the stage, so
        // two levels are walked.
        HashSet<string> checkpointIds = timeline!.Records.Where(r => r.Type == "Checkpoint" && r.ParentId == stage.Id).Select(r => r.Id).ToHashSet();
        return timeline.Records.Where(r => r.Type == "Checkpoint.Approval" && r.ParentId != null && checkpointIds.Contains(r.ParentId)).Select(r => r.Id).ToList();
    }

    /// <summary>The app's latest build in any state (the user's "latest run of this app").</summary>
    private async Task<(Dictionary<int, LatestRun>, Dictionary<int, IReadOnlyList<LatestRun>>)> GetRecentRunsAsync(List<int> definitionIds, CancellationToken ct)
    {
        DateTimeOffset cutoff = DateTimeOffset.UtcNow.AddDays(-config.MaxAgeDays);
        List<Build> builds = new();
        foreach (int[] chunk in definitionIds.Chunk(BatchSize))
        {
            string? continuationToken = null;
            do
            {
                string pageUrl = ApiBase + "/build/builds?definitions=" + string.Join(",", chunk) + "&maxBuildsPerDefinition=5&queryOrder=queueTimeDescending&api-version=7.1";
                if (continuationToken != null)
                {
                    pageUrl += "&continuationToken=" + Uri.EscapeDataString(continuationToken);
                }
                (ApiList<Build> page, continuationToken) = await client.GetAsync<ApiList<Build>>(pageUrl, ct);
                builds.AddRange(page.Value.Where(b => b.Definition != null));
                // An empty page stops paging even when a continuation token came back.
                continuationToken = page.Value.Count == 0 ? null : continuationToken;
            }
            while (continuationToken != null);
        }
        await LoadBuildTitlesAsync(builds, ct);

        // Per definition the five most recently queued builds are kept, with ties broken by higher
        // id. DistinctBy removes builds that were returned on more than one page.
        Dictionary<int, List<Build>> recentBuilds = builds.DistinctBy(b => b.Id).GroupBy(b => b.Definition!.Id).ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.QueueTime).ThenByDescending(b => b.Id).Take(5).ToList());
        // Recent runs drop builds queued before the cutoff and are reversed, so they list oldest
        // first.
        Dictionary<int, IReadOnlyList<LatestRun>> recentRuns = recentBuilds.ToDictionary(pair => pair.Key, pair => (IReadOnlyList<LatestRun>)pair.Value.Where(b => b.QueueTime >= cutoff).Reverse().Select(b => CreateRun(b)).ToList());
        ConcurrentDictionary<int, LatestRun> result = new();
        // Each group holds at least one build, so b[0] exists. The latest run is the newest build
        // even when it is older than the cutoff.
        await Parallel.ForEachAsync(recentBuilds.Values.Select(b => b[0]), new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = ct }, async (build, token) =>
        {
            Timeline? timeline = await GetTimelineAsync(build.Id, token);

            // The environment whose stages are running, via the configured stage mapping.
            string? busyOn = config.Environments.FirstOrDefault(env => GetStageStatus(timeline, config.Stages.GetValueOrDefault(env) ?? new List<string>()) == StageStatus.Busy);
            result[build.Definition!.Id] = CreateRun(build, busyOn, BuildEta.Estimate(build, builds));
        });

        return (new Dictionary<int, LatestRun>(result), recentRuns);
    }

    /// <summary>
    /// Fetches the titles of the given builds: the trigger message (pull request title or
    /// commit message) when the build carries one, the first line of its source change otherwise.
    /// Memoised for the session.
    /// </summary>
    private async Task LoadBuildTitlesAsync(IEnumerable<Build> builds, CancellationToken ct)
    {
        await Parallel.ForEachAsync(builds.DistinctBy(b => b.Id), new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (build, token) =>
        {
            if (_buildTitles.ContainsKey(build.Id))
            { return; }
            foreach (string key in new[] { "pr.title", "ci.message", "tfvc.message" })
            {
                string? value = build.TriggerInfo?.GetValueOrDefault(key);
                // Keys are tried in order: pull request title first, then CI commit message, then
                // TFVC message.
                if (!string.IsNullOrWhiteSpace(value))
                {
                    _buildTitles[build.Id] = FirstLine(value);
                    return;
                }
            }
            try
            {
                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(token);
                // Each title lookup gets at most 10 seconds, on top of the caller's cancellation.
                linked.CancelAfter(TimeSpan.FromSeconds(10));
                (ApiList<BuildChange> page, _) = await client.GetAsync<ApiList<BuildChange>>($"{ApiBase}/build/builds/{build.Id}/changes?$top=1&includeSourceChange=true&api-version=7.1", linked.Token);
                // The change matching the build's source version is preferred; with $top=1 it is
                // usually the only one returned.
                _buildTitles[build.Id] = FirstLine((page.Value.FirstOrDefault(c => c.Id == build.SourceVersion) ?? page.Value.FirstOrDefault())?.Message);
            }
            catch (HttpRequestException)
            { } // Title is optional; the column is simply empty.
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            { } // Timed out; the title is optional.
        });
    }

    /// <summary>
    /// Worked example: "\r\n  Fix login\r\nDetails" gives "Fix login". Null or blank text gives "".
    /// </summary>
    private static string FirstLine(string? text) => (text ?? "").Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? "";

    private LatestRun CreateRun(Build build, string? busyOn = null, DateTimeOffset? estimatedFinish = null)
    {
        // Outcome for a build, which may
        // still be queued or running.
        StageStatus status = string.Equals(build.Status, "completed", StringComparison.OrdinalIgnoreCase) ? StatusFromResult(build.Result) : StageStatus.Busy;
        return new LatestRun
        {
            EstimatedFinish = estimatedFinish,
            BuildNumber = build.BuildNumber ?? build.Id.ToString(),
            BuildTitle = _buildTitles.GetValueOrDefault(build.Id) ?? "",
            Author = build.RequestedFor?.DisplayName ?? "",
            TriggerReason = build.Reason ?? "",
            Branch = ShortenBranch(build.SourceBranch),
            QueuedAt = build.QueueTime,
            Url = BuildResultsUrl(build.Id),
            Status = status,
            BusyOn = busyOn ?? status switch
            {
                StageStatus.Done => "success",
                StageStatus.Failed => "failure",
                StageStatus.Cancelled => "stopped",
                StageStatus.Busy => string.Equals(build.Status, "notStarted", StringComparison.OrdinalIgnoreCase) ? "queued / busy" : "running / busy",
                _ => "not started / skipped"
            }
        };
    }

    /// <summary>
    /// Status of the first stage record matching any of the stage names,
    /// or null when the timeline has none.
    /// </summary>
    private static StageStatus? GetStageStatus(Timeline? timeline, IEnumerable<string> stageNames)
    {
        TimelineRecord? stage = timeline?.Records.FirstOrDefault(r => r.Type == "Stage" && stageNames.Contains(r.Identifier ?? "", StringComparer.OrdinalIgnoreCase));
        if (stage == null)
        {
            return null;
        }
        if (string.Equals(stage.State, "inProgress", StringComparison.OrdinalIgnoreCase))
        {
            return StageStatus.Busy;
        }

        // Approval/policy gates live as records beneath the stage.
        // Ony the stage entry exists until unblocked.
        return string.Equals(stage.State, "pending", StringComparison.OrdinalIgnoreCase)
            ? timeline!.Records.Any(r => r.Type == "Checkpoint" && r.ParentId == stage.Id && string.Equals(r.State, "inProgress", StringComparison.OrdinalIgnoreCase)) ? StageStatus.Busy : StageStatus.NotStarted
            : StatusFromResult(stage.Result);
    }

    /// <summary>
    /// Null and unknown results map to NotStarted.
    /// </summary>
    private static StageStatus StatusFromResult(string? result) => result?.ToLowerInvariant() switch
    {
        "succeeded" or "succeededwithissues" or "partiallysucceeded" => StageStatus.Done,
        "failed" => StageStatus.Failed,
        "canceled" or "abandoned" => StageStatus.Cancelled,
        _ => StageStatus.NotStarted
    };

    /// <summary>All pipeline (build definition) names in the project, via the REST API.</summary>
    public async Task<List<string>> GetPipelineNamesAsync(CancellationToken ct = default)
    {
        List<string> names = [];
        string? continuationToken = null;
        do
        {
            string pageUrl = ApiBase + "/build/definitions?queryOrder=definitionNameAscending&$top=1000&api-version=7.1";
            if (continuationToken != null)
            {
                pageUrl += "&continuationToken=" + Uri.EscapeDataString(continuationToken);
            }
            (ApiList<BuildDefinitionRef> page, continuationToken) = await client.GetAsync<ApiList<BuildDefinitionRef>>(pageUrl, ct);
            names.AddRange(page.Value.Select(d => d.Name));
            continuationToken = page.Value.Count == 0 ? null : continuationToken;
        }
        while (continuationToken != null);
        // Duplicates differing only in casing are removed across pages.
        return names.Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <returns>The id of the pipeline definition with that name, or <c>null</c> if not found.</returns>
    private async Task<int?> FindDefinitionIdAsync(string name, CancellationToken ct)
    {
        string url = ApiBase + "/build/definitions?name=" + Uri.EscapeDataString(name) + "&api-version=7.1";
        (ApiList<BuildDefinitionRef> page, _) = await client.GetAsync<ApiList<BuildDefinitionRef>>(url, ct);
        // When several definitions share the name, the first returned is used.
        return page.Value.FirstOrDefault()?.Id;
    }

    /// <summary>Builds the matrix cell for a deployment record and its stage state.</summary>
    private EnvCell CreateCell(EnvironmentDeploymentRecord record, EnvironmentDeploymentRecord? lastSucceeded, string env, Dictionary<int, Build> builds, Dictionary<string, CachedStage> stages)
    {
        int buildId = record.Owner!.Id;
        builds.TryGetValue(buildId, out Build? build); // null => too old build for details
        CachedStage? cached = stages.GetValueOrDefault(DeploymentCache.StageKey(buildId, record.StageName));
        StageStatus status = cached?.Status ?? StatusFromResult(record.Result);

        string? lastSuccessful = null;
        // The last successful deployment is shown only when the current one isn't done and came
        // from a different build.
        if (status != StageStatus.Done && lastSucceeded != null && lastSucceeded.Owner.Id != buildId)
        {
            builds.TryGetValue(lastSucceeded.Owner.Id, out Build? successBuild);
            // Without cached build details, the branch shows as "?" and the build number falls
            // back to the record's owner name.
            lastSuccessful = $"{ShortenBranch(successBuild?.SourceBranch)} #{successBuild?.BuildNumber ?? lastSucceeded.Owner.Name} ({(lastSucceeded.FinishTime ?? DateTimeOffset.MinValue).LocalDateTime:yyyy-MM-dd HH:mm})";
        }

        return new EnvCell
        {
            EnvironmentName = env,
            HasData = true,
            BuildId = buildId,
            Branch = ShortenBranch(build?.SourceBranch),
            DeployedOn = (record.FinishTime ?? record.StartTime ?? DateTimeOffset.MinValue).LocalDateTime,
            BuildNumber = build?.BuildNumber ?? record.Owner.Name,
            BuildTitle = _buildTitles.GetValueOrDefault(buildId) ?? "",
            DeployedBy = cached?.Approver ?? build?.RequestedFor?.DisplayName ?? "?",
            TriggerReason = build?.Reason ?? "",
            BuildUrl = BuildResultsUrl(buildId),
            Indicator = new StageIndicator { Environment = env, Status = status },
            LastSuccessful = lastSuccessful
        };
    }

    /// <summary>Saves the cache, ignoring I/O and permission errors.</summary>
    private static void TrySave(DeploymentCache cache)
    {
        try
        { cache.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    private static string ShortenBranch(string? sourceBranch)
    {
        if (string.IsNullOrEmpty(sourceBranch))
        {
            return "?";
        }
        foreach (string prefix in new[] { "refs/heads/", "refs/tags/" })
        {
            if (sourceBranch.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Worked example: "refs/heads/main" gives "main" and "refs/tags/v1" gives "v1";
                // other refs are returned unchanged.
                return sourceBranch[prefix.Length..];
            }
        }
        return sourceBranch;
    }

    private sealed class AppEnvComparer : IEqualityComparer<(string, string)>
    {
        public bool Equals((string, string) x, (string, string) y) => string.Equals(x.Item1, y.Item1, StringComparison.OrdinalIgnoreCase) && string.Equals(x.Item2, y.Item2, StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The hash uses the same case-insensitive comparer as Equals, so keys that compare equal
        /// land in the same bucket.
        /// </summary>
        public int GetHashCode((string, string) obj) => HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item1), StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Item2));
    }
}
