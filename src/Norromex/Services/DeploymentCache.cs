using System.Text.Json;
using Norromex.Models;

namespace Norromex.Services;

// Everything the dashboard has downloaded from Azure DevOps, remembered on disk per
// organization + project. Saves are atomic (temp file + rename). Versioned.
// Not a secrets store.
public sealed class DeploymentCache
{
    /// <summary>
    /// Bumping this discards every existing cache on the next load, because Load only accepts an
    /// exact version match.
    /// </summary>
    private const int CurrentVersion = 1;
    private const int MaxTitleEntries = 5000;

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public int Version { get; set; } = CurrentVersion;
    public string Organization { get; set; } = "";
    public string Project { get; set; } = "";
    public Dictionary<int, EnvironmentCache> Environments { get; set; } = [];
    public Dictionary<int, Build> Builds { get; set; } = [];               // detail, keyed by build id
    public Dictionary<int, string> BuildTitles { get; set; } = [];
    public Dictionary<string, string> LastSeen { get; set; } = [];
    public Dictionary<string, CachedStage> Stages { get; set; } = [];      // "buildId|stageName" -> state
    // "org/project/pipeline" -> last known definition id.
    public Dictionary<string, int> DefinitionIds { get; set; } = [];

    // definition ids whose history has been walked back to the scan window.
    public HashSet<int> BackfilledDefinitions { get; set; } = [];

    [System.Text.Json.Serialization.JsonIgnore]
    private string FilePath => CachePath(Organization, Project);

    static string CachePath(string org, string project)
        => Path.Combine(DashboardConfig.UserDataFolder,
                        "cache-" + DashboardConfig.WorkspaceKey(org, project) + ".json");

    /// <summary>
    /// The stage name is lower-cased so different casings of one stage share a key; the build id
    /// must stay before the first '|' because Prune parses it from there.
    /// </summary>
    public static string StageKey(int buildId, string stageName) => $"{buildId}|{stageName.ToLowerInvariant()}";

    public static DeploymentCache Load(string organization, string project)
    {
        var path = CachePath(organization, project);
        try
        {
            if (File.Exists(path))
            {
                var cached = JsonSerializer.Deserialize<DeploymentCache>(File.ReadAllText(path), JsonOptions);
                // A cache is only valid for the workspace it was written for.
                if (cached is not null && cached.Version == CurrentVersion
                    && string.Equals(cached.Organization, organization, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(cached.Project, project, StringComparison.OrdinalIgnoreCase))
                {
                    // JSON object keys are case-sensitive, so the same definition name can
                    // arrive under several casings; lookups by name are case-insensitive, so the
                    // first casing is kept.
                    cached.DefinitionIds = cached.DefinitionIds.DistinctBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(StringComparer.OrdinalIgnoreCase);
                    return cached;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        // Missing, unreadable, corrupt, other-version or other-workspace files all fall back to an
        // empty cache, so a bad file never stops the dashboard.
        return new DeploymentCache { Organization = organization, Project = project };
    }

    public void Save()
    {
        // Pruning happens before writing, so the file on disk never holds builds that no
        // deployment record references.
        Prune();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        // Writing the temp file first and then renaming means a crash mid-write leaves the
        // previous cache intact.
        File.Move(temp, FilePath, overwrite: true);
    }

    private void Prune()
    {
        // The build ids that any environment's latest or latest-succeeded record points at;
        // everything else is eligible for eviction.
        var referenced = Environments.Values
            .SelectMany(e => e.Latest.Values.Concat(e.LatestSucceeded.Values))
            .Select(r => r.Owner.Id)
            .ToHashSet();
        // Builds are only evicted when no deployment record points at them.
        foreach (var id in Builds.Keys.Where(id => !referenced.Contains(id)).ToList())
            Builds.Remove(id);
        // Unreferenced titles are capped by count; referenced ones are always kept.
        foreach (var id in BuildTitles.Keys.Where(id => !referenced.Contains(id)).OrderBy(i => i).Take(Math.Max(0, BuildTitles.Count - MaxTitleEntries)).ToList())
            BuildTitles.Remove(id);
        // A key without '|' or with a non-numeric prefix throws here and fails the save, so keys
        // must come from StageKey.
        foreach (var key in Stages.Keys.Where(k => !referenced.Contains(int.Parse(k[..k.IndexOf('|')]))).ToList())
            Stages.Remove(key);
    }
}

public sealed class EnvironmentCache
{
    public Dictionary<string, EnvironmentDeploymentRecord> Latest { get; set; } = [];
    public Dictionary<string, EnvironmentDeploymentRecord> LatestSucceeded { get; set; } = [];
    public DateTimeOffset ScannedSince { get; set; }
    public DateTimeOffset LastSyncedAt { get; set; }
}

public sealed class CachedStage
{
    public StageStatus Status { get; set; }
    public string? Approver { get; set; }
}
