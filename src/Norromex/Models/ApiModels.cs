/*
 * Plain data classes that System.Text.Json fills from Azure DevOps REST responses. They cover
 * collection envelopes, projects, environments and their deployment records, pipeline runs with
 * changes, artifacts and timeline records, pipeline definitions, and approvals. Small reference
 * shapes such as NamedRef and IdentityRef are nested in the larger ones, so every id/name pair or
 * person uses the same type. Nullable members stay null when a response omits them, while list and
 * string members start empty.
 */
using System.Text.Json.Serialization;

namespace Norromex.Models;

/// <summary>Generic Azure DevOps collection payload.</summary>
public sealed class ApiList<T> {
    /// <summary>
    /// Count is stored apart from Value, and nothing here checks that it equals the number of items
    /// in Value.
    /// </summary>
    public int Count { get; set; }
    public List<T> Value { get; set; } = [];
}

public sealed class NamedRef {
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class ProjectRef {
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
}

public sealed class DevOpsEnvironment {
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public sealed class IdentityRef {
    public string? DisplayName { get; set; }

    /// <summary>
    /// The attribute fixes the JSON key as "uniqueName" whatever naming policy the serializer
    /// options apply.
    /// </summary>
    [JsonPropertyName("uniqueName")]
    public string? UniqueName { get; set; }
}

public sealed class EnvironmentDeploymentRecord {
    public long Id { get; set; }
    /// <summary>
    /// Definition and Owner reuse NamedRef, so only an integer id and a name are kept from each.
    /// </summary>
    public NamedRef? Definition { get; set; }
    public NamedRef? Owner { get; set; }
    public string? StageName { get; set; }
    public string? JobName { get; set; }
    public string? Result { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? FinishTime { get; set; }
}

/// <summary>A pipeline run ("build"), combining the fields the dashboard and trigger
/// logic need from the Builds API (dev.azure.com/{org}/{project}/_apis/build/builds)</summary>
public sealed class Build {
    public ProjectRef? Project { get; set; }
    public int Id { get; set; }
    public string? BuildNumber { get; set; }
    public string? Reason { get; set; }
    public string? SourceVersion { get; set; }
    public Dictionary<string, string>? TriggerInfo { get; set; }

    public string? SourceBranch { get; set; }
    public string? Status { get; set; }
    public string? Result { get; set; }
    public NamedRef? Definition { get; set; }
    public IdentityRef? RequestedFor { get; set; }

    public DateTimeOffset? QueueTime { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? FinishTime { get; set; }
}

/// <summary>A pipeline definition reference returned by the Pipelines API.</summary>
public sealed class BuildDefinitionRef {
    public int Id { get; set; }
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>
    /// Trims backslashes from both ends of Path, turns inner backslashes into slashes and puts the
    /// result before Name. For example, Path "\Team\Api" with Name "deploy" gives
    /// "Team/Api/deploy", while a root Path of "\" gives just "deploy".
    /// </summary>
    public string DisplayName
        => !string.IsNullOrWhiteSpace(Path.Trim('\\')) ? $"{Path.Trim('\\').Replace('\\', '/')}/{Name}" : Name;
}

/// <summary>A repository change included in a run.</summary>
public sealed class BuildChange {
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("author")]
    public IdentityRef? Author { get; set; }
}

public sealed class BuildArtifact {
    public string Name { get; set; } = "";
    public ArtifactResource? Resource { get; set; }
}

public sealed class ArtifactResource {
    public string? Type { get; set; }
    public string? DownloadUrl { get; set; }
}

/// <summary>Stage/phase/job/task records of a build</summary>
public sealed class Timeline {
    public List<TimelineRecord> Records { get; set; } = [];
}

public sealed class TimelineRecord {
    public string Id { get; set; } = "";
    /// <summary>
    /// Records arrive as a flat list, and the stage/phase/job/task nesting is carried only by
    /// ParentId values that match another record's Id.
    /// </summary>
    public string? ParentId { get; set; }
    public string? Type { get; set; }
    public string? Identifier { get; set; }
    public string? Name { get; set; }
    public string? State { get; set; }
    public string? Result { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? FinishTime { get; set; }
}

public sealed class Approval {
    public string Id { get; set; } = "";
    public string? Status { get; set; }
    /// <summary>
    /// Steps starts empty, so a response without steps leaves an empty list rather than null.
    /// </summary>
    public List<ApprovalStep> Steps { get; set; } = [];
}

public sealed class ApprovalStep {
    public string? Status { get; set; }
    public IdentityRef? ActualApprover { get; set; }
    public DateTimeOffset? LastModifiedOn { get; set; }
}
