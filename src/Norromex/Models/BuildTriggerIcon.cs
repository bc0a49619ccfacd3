namespace Norromex.Models;

/// <summary>Readable names and icon names for Azure DevOps build reasons.</summary>
public static class BuildTriggerIcon {
    public static string Description(string reason) => reason switch {
        "manual" => "Manual",
        "individualCI" => "Continuous integration",
        "batchedCI" => "Batched continuous integration",
        "schedule" => "Scheduled",
        "pullRequest" => "Pull request",
        "buildCompletion" => "Pipeline completion",
        "resourceTrigger" => "Resource trigger",
        "triggered" => "Triggered",
        "userCreated" => "User created",
        "checkInShelveset" => "Gated check-in",
        "validateShelveset" => "Shelveset validation",
        _ => reason,
    };

    /// <summary>The icon name of the trigger kind; reasons without an icon of their own share "other".</summary>
    public static string Path(string reason) => reason switch {
        "manual" or "userCreated" => "trigger-manual",
        "individualCI" or "batchedCI" or "checkInShelveset" or "validateShelveset" => "trigger-ci",
        "schedule" => "trigger-schedule",
        "pullRequest" => "trigger-pull-request",
        "buildCompletion" or "resourceTrigger" or "triggered" => "trigger-pipeline",
        _ => "trigger-other",
    };
}
