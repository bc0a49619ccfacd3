// Stand-in for Azure DevOps Services: serves the endpoints that norromex-cli calls from data.json,
// with paging, filtering, PAT checks and the state changes of approving and cancelling.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AzureDevOps;

public static class StubServer
{
    /// <summary>The server's own page size, below any top that the client asks for.</summary>
    private const int PageSize = 4;
    private static readonly string[] TimeFields = ["queueTime", "startTime", "finishTime", "lastModifiedOn"];

    /// <summary>
    /// The server on the data file, accepting only the PAT in NORROMEX_PAT. Every time in the data
    /// moves by now minus its referenceTime, so the data stay recent.
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var pat = Environment.GetEnvironmentVariable("NORROMEX_PAT") ?? "";
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
        Shift(data, DateTimeOffset.UtcNow - DateTimeOffset.Parse(data["referenceTime"]!.GetValue<string>()));
        var profile = data["profile"]!;
        var gate = new SemaphoreSlim(1);

        app.Use(async (context, next) =>
        {
            // HTTP Basic with any user name and the PAT as the password.
            var header = context.Request.Headers.Authorization.ToString();
            string? password = null;
            try
            {
                if (header.StartsWith("Basic ")) password = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])).Split(':', 2).ElementAtOrDefault(1);
            }
            catch (FormatException) { }
            if (pat == "" || password != pat)
            {
                context.Response.StatusCode = 401;
                return;
            }
            // One request at a time, since approving and cancelling change the data.
            await gate.WaitAsync();
            try { await next(); } finally { gate.Release(); }
        });

        app.MapGet("/_apis/profile/profiles/me", () => profile);
        app.MapGet("/_apis/accounts", (string memberId) => List(data["accounts"]!.AsArray().Where(a => (string?)a!["memberId"] == memberId)));
        app.MapGet("/{organization}/_apis/projects", (HttpContext context, string organization) =>
            Organization(data, organization) is { } projects ? Page(context, projects.Select(p => new JsonObject { ["id"] = (string?)p!["id"], ["name"] = (string?)p["name"] })) : Results.NotFound());

        var api = app.MapGroup("/{organization}/{project}/_apis");
        foreach (var area in new[] { "pipelines", "distributedtask" })
        {
            api.MapGet($"/{area}/environments", (HttpContext context, string organization, string project) =>
                With(data, organization, project, p => Page(context, p["environments"]!.AsArray())));
            api.MapGet($"/{area}/environments/{{id:int}}/environmentdeploymentrecords", (HttpContext context, string organization, string project, int id) =>
                With(data, organization, project, p =>
                {
                    // Newest first; the token is the id of the next record to send.
                    var records = p["deployments"]!.AsArray().Where(r => (int)r!["environmentId"]! == id).OrderByDescending(r => (long)r!["id"]!).ToList();
                    if (long.TryParse(context.Request.Query["continuationToken"], out var next)) records = records.Where(r => (long)r!["id"]! <= next).ToList();
                    var size = Math.Min(int.TryParse(context.Request.Query["top"], out var top) && top > 0 ? top : PageSize, PageSize);
                    if (records.Count > size) context.Response.Headers["x-ms-continuationtoken"] = ((long)records[size]!["id"]!).ToString();
                    return List(records.Take(size));
                }));
        }
        api.MapGet("/build/definitions", (HttpContext context, string organization, string project, string? name) =>
            With(data, organization, project, p => Page(context, p["definitions"]!.AsArray()
                .Where(d => name == null || string.Equals((string?)d!["name"], name, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => (string?)d!["name"], StringComparer.OrdinalIgnoreCase))));
        // Every matching build is returned in one response, with no $top or continuation token,
        // unlike Azure DevOps, which pages this list.
        api.MapGet("/build/builds", (string organization, string project, string? buildIds, string? definitions, int? maxBuildsPerDefinition, string? statusFilter) =>
            With(data, organization, project, p =>
            {
                var builds = p["builds"]!.AsArray().Select(b => b!).OrderByDescending(b => (string?)b["queueTime"]).AsEnumerable();
                if (buildIds != null) builds = builds.Where(b => Ids(buildIds).Contains((int)b["id"]!));
                if (definitions != null) builds = builds.Where(b => Ids(definitions).Contains((int)b["definition"]!["id"]!));
                if (statusFilter != null) builds = builds.Where(b => (string?)b["status"] == statusFilter);
                if (maxBuildsPerDefinition is { } max) builds = builds.GroupBy(b => (int)b["definition"]!["id"]!).SelectMany(g => g.Take(max));
                return List(builds);
            }));
        api.MapGet("/build/builds/{id:int}", (string organization, string project, int id) =>
            With(data, organization, project, p => Build(p, id) is { } build ? Results.Json(build) : Results.NotFound()));
        api.MapPatch("/build/builds/{id:int}", async (HttpContext context, string organization, string project, int id) =>
        {
            var status = (string?)(await JsonNode.ParseAsync(context.Request.Body))?["status"];
            return With(data, organization, project, p =>
            {
                if (Build(p, id) is not { } build) return Results.NotFound();
                // This stub accepts only a change to cancelling, and only for an inProgress build;
                // any other request gets 400. Azure DevOps can also cancel a build that has not
                // started yet.
                if (status != "cancelling" || (string?)build["status"] != "inProgress") return Results.BadRequest();
                build["status"] = status;
                return Results.Json(build);
            });
        });
        api.MapGet("/build/builds/{id:int}/timeline", (string organization, string project, int id) =>
            With(data, organization, project, p => Build(p, id) is null ? Results.NotFound() : Results.Json(new { records = Timeline(id, p["stages"]![id.ToString()]?.AsArray() ?? []) })));
        api.MapGet("/build/builds/{id:int}/changes", (HttpContext context, string organization, string project, int id) =>
            With(data, organization, project, p => Build(p, id) is null ? Results.NotFound()
                : List((p["changes"]![id.ToString()]?.AsArray() ?? []).Take(int.TryParse(context.Request.Query["$top"], out var top) ? top : int.MaxValue))));
        api.MapGet("/pipelines/approvals", (string organization, string project, string approvalIds) =>
            With(data, organization, project, p => List(p["approvals"]!.AsArray().Where(a => approvalIds.Split(',').Contains((string?)a!["id"])))));
        api.MapPatch("/pipelines/approvals", async (HttpContext context, string organization, string project) =>
        {
            var updates = (await JsonNode.ParseAsync(context.Request.Body))?.AsArray() ?? [];
            return With(data, organization, project, p =>
            {
                var approvals = updates.Select(u => p["approvals"]!.AsArray().FirstOrDefault(a => (string?)a!["id"] == (string?)u?["approvalId"])).ToList();
                if (approvals.Any(a => a == null || (string?)a["status"] != "pending")) return Results.BadRequest();
                foreach (var (approval, update) in approvals.Zip(updates))
                {
                    approval!["status"] = (string?)update!["status"];
                    approval["steps"]!.AsArray().Add(new JsonObject
                    {
                        ["status"] = (string?)update["status"],
                        ["actualApprover"] = new JsonObject { ["displayName"] = (string?)profile["displayName"] },
                        ["comment"] = (string?)update["comment"],
                        ["lastModifiedOn"] = DateTimeOffset.UtcNow.ToString("o")
                    });
                }
                return List(approvals);
            });
        });
        return app;
    }

    private static JsonArray? Organization(JsonObject data, string organization)
        => data["organizations"]!.AsObject().FirstOrDefault(o => string.Equals(o.Key, organization, StringComparison.OrdinalIgnoreCase)).Value?["projects"]?.AsArray();

    /// <summary>Runs <paramref name="handle" /> on the project named by id or by name, or answers 404.</summary>
    private static IResult With(JsonObject data, string organization, string project, Func<JsonNode, IResult> handle)
        => Organization(data, organization)?.FirstOrDefault(p => (string?)p!["id"] == project || string.Equals((string?)p!["name"], project, StringComparison.OrdinalIgnoreCase)) is { } found
            ? handle(found) : Results.NotFound();

    private static JsonNode? Build(JsonNode project, int id) => project["builds"]!.AsArray().FirstOrDefault(b => (int)b!["id"]! == id);

    private static HashSet<int> Ids(string list) => list.Split(',').Select(int.Parse).ToHashSet();

    private static IResult List(IEnumerable<JsonNode?> items)
    {
        var value = new JsonArray(items.Select(item => item?.DeepClone()).ToArray());
        return Results.Json(new JsonObject { ["count"] = value.Count, ["value"] = value });
    }

    /// <summary>A page of at most $top items and the server's page size; the token is the offset of the next.</summary>
    private static IResult Page(HttpContext context, IEnumerable<JsonNode?> items)
    {
        var all = items.ToList();
        var start = int.TryParse(context.Request.Query["continuationToken"], out var offset) ? offset : 0;
        // A page never holds more than PageSize items, even when $top asks for more, unlike Azure
        // DevOps, which returns up to the requested $top.
        var size = Math.Min(int.TryParse(context.Request.Query["$top"], out var top) && top > 0 ? top : PageSize, PageSize);
        if (start + size < all.Count) context.Response.Headers["x-ms-continuationtoken"] = (start + size).ToString();
        return List(all.Skip(start).Take(size));
    }

    /// <summary>
    /// Timeline records of the build's stages: each stage with approvals gets a checkpoint below it,
    /// and each approval a Checkpoint.Approval record below that, under the approval's id.
    /// </summary>
    private static JsonArray Timeline(int buildId, JsonArray stages)
    {
        var records = new JsonArray();
        foreach (var stage in stages)
        {
            var id = $"{buildId}-{stage!["identifier"]}";
            records.Add(new JsonObject { ["id"] = id, ["type"] = "Stage", ["identifier"] = (string?)stage["identifier"], ["name"] = (string?)stage["identifier"], ["state"] = (string?)stage["state"], ["result"] = (string?)stage["result"] });
            if (stage["approvals"] is not JsonArray approvals) continue;
            records.Add(new JsonObject { ["id"] = id + "-checkpoint", ["parentId"] = id, ["type"] = "Checkpoint", ["state"] = (string?)stage["state"] == "pending" ? "inProgress" : "completed" });
            foreach (var approval in approvals)
                records.Add(new JsonObject { ["id"] = (string?)approval, ["parentId"] = id + "-checkpoint", ["type"] = "Checkpoint.Approval" });
        }
        return records;
    }

    private static void Shift(JsonNode? node, TimeSpan by)
    {
        if (node is JsonArray array)
            foreach (var item in array) Shift(item, by);
        if (node is not JsonObject obj) return;
        foreach (var (name, value) in obj.ToList())
        {
            if (TimeFields.Contains(name) && value is JsonValue time)
                obj[name] = (DateTimeOffset.Parse(time.GetValue<string>()) + by).ToString("o");
            else
                Shift(value, by);
        }
    }
}
