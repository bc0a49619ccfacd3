/*
 * Tests the rules the dashboard depends on. They cover how the deployment cache is saved and
 * reloaded, which deployment record wins, incremental sync, build time estimates, guards against
 * paging loops, cell summary text, choosing older approval targets, and the checks made before an
 * approval is acted on. Some tests run against a stub server seeded with sample data, while others
 * use small fake endpoints defined inline. Shared builders create records, runs and approval
 * targets relative to one fixed instant, so expected times can be read as offsets from it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Norromex.Models;
using Norromex.Services;

namespace Norromex.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    /// <summary>
    /// Every test time is an offset from this fixed instant, so expectations stay the same on any
    /// day the tests run.
    /// </summary>
    private static readonly DateTimeOffset Noon = new(2026, 12, 1, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// All records share definition 10, Storefront, and stage DeployProd, so only the id, owner
    /// build and start time differ between calls.
    /// </summary>
    private static EnvironmentDeploymentRecord Record(long id, int owner, DateTimeOffset? start) => new()
    {
        Id = id, Owner = new NamedRef { Id = owner, Name = owner.ToString() }, Definition = new NamedRef { Id = 10, Name = "Storefront" },
        StageName = "DeployProd", Result = "succeeded", StartTime = start
    };

    [Fact]
    public void Cache_load_keeps_only_its_own_workspace_and_save_prunes_unreferenced_entries()
    {
        // Redirects user data to a new temporary folder, so this test starts with no cache file
        // and finds exactly one after saving.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("norromex-").FullName);
        var cache = new DeploymentCache { Organization = "org", Project = "Web Shop" };
        // The only environment record points at build 102, which is what keeps build 102 and its
        // stage when the cache is saved.
        cache.Environments[3] = new EnvironmentCache { Latest = { ["10|deployprod"] = Record(1, 102, Noon) } };
        cache.Builds[102] = new Build { Id = 102 };
        cache.Builds[999] = new Build { Id = 999 };
        cache.Stages[DeploymentCache.StageKey(102, "DeployProd")] = new CachedStage { Status = StageStatus.Done };
        cache.Stages[DeploymentCache.StageKey(999, "DeployProd")] = new CachedStage { Status = StageStatus.Failed };
        cache.DefinitionIds["Storefront"] = 10;
        cache.Save();

        // Loading with differently cased organization and project names still finds the saved
        // cache.
        var loaded = DeploymentCache.Load("ORG", "web shop");
        // Build 999 is gone after the round trip because no environment record refers to it, and
        // its stage entry goes with it.
        Assert.Equal([102], loaded.Builds.Keys);
        // Stage keys come back as build id and lower-cased stage name joined by a bar.
        Assert.Equal(["102|deployprod"], loaded.Stages.Keys);
        // Definition ids are looked up without regard to case.
        Assert.Equal(10, loaded.DefinitionIds["STOREFRONT"]);
        // A cache saved for one project is not returned for another project.
        Assert.Empty(DeploymentCache.Load("org", "Other").Environments);

        var path = Directory.GetFiles(DashboardConfig.UserDataFolder, "cache-*.json").Single();
        // Writes a second key that differs only in case, to check that loading tolerates the
        // duplicate instead of failing.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"Storefront\":10", "\"Storefront\":10,\"STOREFRONT\":10"));
        Assert.Equal(10, DeploymentCache.Load("org", "Web Shop").DefinitionIds["storefront"]);
        // A corrupt cache file loads as an empty cache rather than throwing.
        File.WriteAllText(path, "{ not json");
        Assert.Empty(DeploymentCache.Load("org", "Web Shop").Environments);
    }

    [Fact]
    public void Wins_takes_the_same_record_or_a_newer_one_and_undated_records_lose()
    {
        // With nothing to compare against, any record wins.
        Assert.True(DeploymentService.Wins(Record(1, 1, Noon), null));
        // The same record id wins even with an earlier start time, so re-reading a deployment
        // replaces it.
        Assert.True(DeploymentService.Wins(Record(1, 1, Noon.AddHours(-1)), Record(1, 1, Noon)));
        Assert.True(DeploymentService.Wins(Record(2, 2, Noon.AddHours(1)), Record(1, 1, Noon)));
        // A different record that started earlier loses, and so does one with no start time at
        // all.
        Assert.False(DeploymentService.Wins(Record(2, 2, Noon.AddHours(-1)), Record(1, 1, Noon)));
        Assert.False(DeploymentService.Wins(Record(2, 2, null), Record(1, 1, Noon)));
    }

    [Fact]
    public async Task A_second_load_only_fetches_what_is_new_since_the_last_sync()
    {
        // Both loads go to the same stub with the same configuration, so the second service can
        // resume from what the first one synced.
        await using var stub = await Stub.StartAsync();
        using var client = AzureDevOpsClient.WithPat("sample-org", Stub.Pat);
        var config = new DashboardConfig { Organization = "sample-org", Project = "Web Shop", SelectedEnvironments = [new() { Id = 3, Name = "production" }] };
        var first = new List<string>();
        var second = new List<string>();
        await new DeploymentService(client, config).LoadAsync(new SyncProgress(first));
        var rows = await new DeploymentService(client, config).LoadAsync(new SyncProgress(second));

        // The first run reads the full history of 9 records, while the second fetches only the 4
        // that are new since then.
        Assert.Equal("Building local history (first run): 9 records...", first.Last(line => line.Contains("records")));
        Assert.Equal("Fetching new deployments: 4 records...", second.Last(line => line.Contains("records")));
        // After the incremental sync, Storefront's production cell shows the build from the newer
        // records.
        Assert.Equal("20261129.1", rows.Single(row => row.Application == "Storefront").Cells.Single().BuildNumber);
    }

    [Fact]
    public async Task Each_row_gets_the_latest_run_of_its_definition_with_an_estimate_while_it_runs()
    {
        await using var stub = await Stub.StartAsync();
        using var client = AzureDevOpsClient.WithPat("sample-org", Stub.Pat);
        var config = new DashboardConfig { Organization = "sample-org", Project = "Web Shop", SelectedEnvironments = [new() { Id = 1, Name = "development" }] };
        // Runs without the cache so the result depends only on the stub data.
        var rows = await new DeploymentService(client, config, useCache: false).LoadAsync(new SyncProgress([]));
        var (running, _) = await client.GetAsync<Build>(client.BaseUrl + "/Web Shop/_apis/build/builds/203");

        var checkout = rows.Single(row => row.Application == "Checkout API").LatestRun!;
        Assert.Equal("2.0.203", checkout.BuildNumber);
        // The estimate is the running build's start time plus the 22-minute duration taken from
        // the stub's history.
        Assert.Equal(running.StartTime!.Value.AddMinutes(22), checkout.EstimatedFinish);
        var storefront = rows.Single(row => row.Application == "Storefront");
        // Storefront's latest run is not running, so it carries no estimate.
        Assert.Equal(("20261201.2", null), (storefront.LatestRun!.BuildNumber, storefront.LatestRun.EstimatedFinish));
        // Build 101 ended partially succeeded.
        Assert.Equal(("20261127.1", "success"), (storefront.RecentRuns[0].BuildNumber, storefront.RecentRuns[0].BusyOn));
    }

    /// <summary>
    /// Collects every progress message so the tests can check the last line that reports a record
    /// count.
    /// </summary>
    private sealed class SyncProgress(List<string> lines) : IProgress<string>
    {
        public void Report(string value) => lines.Add(value);
    }

    /// <summary>
    /// Every run belongs to definition 11 and was queued queueLag minutes before it started. Only
    /// completed runs get a succeeded result.
    /// </summary>
    private static Build Run(int id, string status, int startMinutes, int minutes, string branch = "main", int queueLag = 2) => new()
    {
        Id = id, Status = status, Result = status == "completed" ? "succeeded" : null, SourceBranch = branch, Definition = new NamedRef { Id = 11 },
        QueueTime = Noon.AddMinutes(startMinutes - queueLag), StartTime = Noon.AddMinutes(startMinutes), FinishTime = Noon.AddMinutes(startMinutes + minutes)
    };

    [Fact]
    public void BuildEta_takes_the_median_of_successful_runs_and_prefers_the_same_branch()
    {
        // The main-branch runs took 10, 30 and 20 minutes, and the single feature run took 90.
        Build[] history = [Run(1, "completed", -300, 10), Run(2, "completed", -200, 30), Run(3, "completed", -100, 20), Run(4, "completed", -50, 90, "feature")];
        var running = Run(9, "inProgress", 0, 0);
        running.FinishTime = null;

        // The median of 10, 20 and 30 is 20, so the running build is expected to finish at Noon
        // plus 20 minutes.
        Assert.Equal(Noon.AddMinutes(20), BuildEta.Estimate(running, history));
        running.StartTime = null;
        // Even without a start time, the expected result stays at Noon plus 20.
        Assert.Equal(Noon.AddMinutes(20), BuildEta.Estimate(running, history));
        // Two successful runs are not enough to produce an estimate.
        Assert.Null(BuildEta.Estimate(running, history.Take(2)));
        // A completed build gets no estimate.
        Assert.Null(BuildEta.Estimate(history[0], history));
        running.SourceBranch = "feature";
        running.StartTime = Noon;
        // The feature branch has one run only, so all four durations are used: the median of 10,
        // 20, 30 and 90 is (20 + 30) / 2 = 25.
        Assert.Equal(Noon.AddMinutes(25), BuildEta.Estimate(running, history));
    }

    [Fact]
    public async Task Paging_loops_refuse_a_repeated_continuation_token()
    {
        // Every request gets the same continuation token, so a paging loop that only checks for a
        // missing token would never end.
        await using var fake = await Stub.FakeAsync(app => app.MapGet("/{**path}", (HttpContext context) =>
        {
            context.Response.Headers["x-ms-continuationtoken"] = "same";
            return Results.Json(new { count = 1, value = new[] { new { id = "p1", name = "one" } } });
        }));
        var (exit, output, error) = await Cli.RunAsync(["deployments", "org", "Web Shop", "3"]);
        // The command fails with exit code 1 and writes nothing to standard output, and the error
        // text names the deployment history response.
        Assert.Equal((1, ""), (exit, output));
        Assert.Contains("unexpected deployment history response", error);

        using var client = AzureDevOpsClient.WithPat("org", Stub.Pat);
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => new DiscoveryService(client).ProjectsAsync());
        Assert.Contains("repeated a page token", exception.Message);
    }

    /// <summary>
    /// Builds a waiting notification for a build queued the given number of minutes after Noon,
    /// with one approval id.
    /// </summary>
    private static BuildNotification Waiting(int buildId, int minutes) => new("Storefront", "production",
        new EnvCell { EnvironmentName = "production", BuildId = buildId, BuildNumber = buildId.ToString(), Indicator = new() { Environment = "production", Status = StageStatus.AwaitingApproval } })
    { Target = new(buildId, 10, "refs/heads/main", Noon.AddMinutes(minutes), "DeployProd", "production", ["a"]) };

    [Fact]
    public void CellSummary_shows_the_last_deployment_and_what_comes_next()
    {
        EnvCell Cell(StageStatus status, string? lastSuccessful = null) => new()
        {
            EnvironmentName = "production", HasData = true, BuildId = 5, BuildNumber = "5", Branch = "main",
            Indicator = new() { Environment = "production", Status = status }, LastSuccessful = lastSuccessful
        };
        // A successful deployment shows only the current build.
        Assert.Equal("main #5", Overview.CellSummary(Cell(StageStatus.Done, "main #4")));
        Assert.Equal("main #4 > main #5 failed", Overview.CellSummary(Cell(StageStatus.Failed, "main #4")));
        // With no previous successful deployment, the summary starts with "-".
        Assert.Equal("- > main #5 deploying", Overview.CellSummary(Cell(StageStatus.Busy)));

        var waiting = Cell(StageStatus.AwaitingApproval, "main #4");
        waiting.PendingApprovals = [Waiting(5, 0), Waiting(6, 20), Waiting(7, 10)];
        // Builds 5, 6 and 7 wait, and the summary is expected to name #5 and #6 and count the
        // remaining one as "+1 more".
        Assert.Equal("main #4 > main #5 waiting for approval, #6 awaiting approval (+1 more)", Overview.CellSummary(waiting));
        // A cell with no data summarizes as a bare "-".
        Assert.Equal("-", Overview.CellSummary(new EnvCell { EnvironmentName = "production" }));
    }

    /// <summary>
    /// Each target's single approval id is "a-" followed by the build id.
    /// </summary>
    private static ApprovalTarget Target(int buildId, int minutes, string branch = "refs/heads/main", string stage = "DeployProd", string environment = "production", int definitionId = 10)
        => new(buildId, definitionId, branch, Noon.AddMinutes(minutes), stage, environment, ["a-" + buildId]);

    [Fact]
    public void Older_takes_earlier_runs_of_the_same_pipeline_branch_stage_and_environment()
    {
        var selected = Target(5, 0);
        ApprovalTarget[] candidates =
        [
            Target(3, -20), Target(4, -10), Target(4, -10), Target(6, 10), Target(5, -5),
            Target(7, -30, branch: "refs/heads/other"), Target(8, -30, stage: "DeployStaging"),
            Target(9, -30, environment: "staging"), Target(10, -30, definitionId: 11), Target(11, 0) with { QueuedAt = DateTimeOffset.MinValue }
        ];
        // Only builds 3 and 4 match, with 4 listed once. Build 6 is newer and 5 is the selected
        // build itself. Builds 7 to 10 differ in branch, stage, environment or definition, and 11
        // has no queue time.
        Assert.Equal([3, 4], PipelineApprovalService.Older(selected, candidates).Select(target => target.BuildId));
    }

    [Fact]
    public async Task Approve_cancels_nothing_unless_every_approval_reads_approved()
    {
        var cancelled = false;
        await using var fake = await Stub.FakeAsync(app =>
        {
            // Build 5 is reported as queued at Noon and every other build ten minutes earlier,
            // matching the targets passed below so the change check passes.
            app.MapGet("/org/Web Shop/_apis/build/builds/{id:int}", (int id) => Results.Json(new
            {
                id, status = "inProgress", sourceBranch = "refs/heads/main", queueTime = Noon.AddMinutes(id == 5 ? 0 : -10), definition = new { id = 10, name = "Storefront" }
            }));
            // Every approval is reported as pending, with its id echoed back from the query.
            app.MapGet("/org/Web Shop/_apis/pipelines/approvals", (string approvalIds) => Results.Json(new { value = new[] { new { id = approvalIds, status = "pending" } } }));
            // Even after approving, the response still reads pending, which must stop the service
            // before it cancels the older run.
            app.MapPatch("/org/Web Shop/_apis/pipelines/approvals", () => Results.Json(new { value = new[] { new { id = "a-5", status = "pending" } } }));
            // Any PATCH to a build flips the flag, so the final assertion shows no build was
            // cancelled.
            app.MapPatch("/org/Web Shop/_apis/build/builds/{id:int}", () => { cancelled = true; return Results.Json(new { id = 4 }); });
        });
        using var client = AzureDevOpsClient.WithPat("org", Stub.Pat);
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => new PipelineApprovalService(client, "Web Shop").ApproveAsync(Target(5, 0), [Target(4, -10)]));
        Assert.StartsWith("Approval submitted, but Azure DevOps still requires approval", exception.Message);
        Assert.False(cancelled);
    }

    [Fact]
    public async Task Approve_refuses_a_run_that_changed_since_it_was_shown()
    {
        await using var stub = await Stub.StartAsync();
        using var client = AzureDevOpsClient.WithPat("sample-org", Stub.Pat);
        var (build, _) = await client.GetAsync<Build>(client.BaseUrl + "/Web Shop/_apis/build/builds/104");
        // The shown queue time is one minute earlier than the server's, as if the run had been
        // requeued since it was displayed.
        var shown = new ApprovalTarget(104, 10, "refs/heads/main", build.QueueTime!.Value.AddMinutes(-1), "DeployProd", "production", ["a-104"]);

        var service = new PipelineApprovalService(client, "Web Shop");
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(() => service.ApproveAsync(shown, []));
        Assert.Equal("This approval changed. Refresh and select the build again.", exception.Message);
        // With the matching queue time the approval goes through, and with no older targets the
        // result is empty.
        Assert.Empty(await service.ApproveAsync(shown with { QueuedAt = build.QueueTime.Value }, []));
    }
}
