using System.Text.Json.Serialization;

namespace Norromex.Models;

/// <summary>A workspace: the organization, project, environments and pipelines the dashboard shows.</summary>
public sealed class DashboardConfig {
    public string Organization { get; set; } = "";
    public string Project { get; set; } = "";
    public string DashboardTitle { get; set; } = "";
    public List<EnvironmentSelection> SelectedEnvironments { get; set; } = [];
    public List<LayoutGroup> Layout { get; set; } = [];
    /// <summary>Pipeline name to build definition id.</summary>
    public Dictionary<string, int> PipelineIds { get; set; } = [];
    /// <summary>Environment name to the names of the stages that deploy to it.</summary>
    public Dictionary<string, List<string>> Stages { get; set; } = [];
    public int MaxAgeDays { get; set; } = 30;
    public int MaxDeploymentRecords { get; set; } = 1000;

    [JsonIgnore]
    public IReadOnlyList<int> EnvironmentIds => SelectedEnvironments.Select(e => e.Id).ToList();
    [JsonIgnore]
    public IReadOnlyList<string> Environments => SelectedEnvironments.Select(e => e.Name).ToList();

    /// <summary>The layout's applications in order, or null when the layout names none.</summary>
    public List<string>? GetApplicationNames() {
        var names = Layout.SelectMany(group => group.Applications).ToList();
        return names.Count == 0 ? null : names;
    }

    public static string UserDataFolder
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Norromex");

    /// <summary>
    /// A file-name-safe key, e.g. "Contoso" and "Web Shop" give "contoso-web_shop". Different
    /// workspaces may share a key; the cache checks its organization and project on load.
    /// </summary>
    public static string WorkspaceKey(string organization, string project)
        => string.Concat($"{organization}-{project}".Select(c => char.IsAsciiLetterOrDigit(c) || c == '-' ? char.ToLowerInvariant(c) : '_'));
}

public sealed class EnvironmentSelection {
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Label => string.IsNullOrWhiteSpace(DisplayName) ? Name : DisplayName;
}

/// <summary>A named group of applications (pipelines) on the dashboard.</summary>
public sealed class LayoutGroup {
    public string Group { get; set; } = "";
    public List<string> Applications { get; set; } = [];
}
