/*
 * Lists what the signed-in user can reach in Azure DevOps: organizations through the profile and
 * accounts endpoints, then projects, environments and pipelines of the client's organization.
 * Projects, environments and pipelines go through Pages, which keeps asking for the next page with
 * the continuation token returned beside each one until a page comes back empty or without a
 * token.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Norromex.Models;

namespace Norromex.Services;

public sealed class DiscoveryService(AzureDevOpsClient client)
{
    public async Task<List<string>> OrganizationsAsync()
    {
        // The profile id is passed as the member id of the accounts query, so these two requests
        // must run in this order.
        var (profile, _) = await client.GetAsync<DevOpsProfile>("https://app.vssps.visualstudio.com/_apis/profile/profiles/me?api-version=7.1");
        var (accounts, _) = await client.GetAsync<ApiList<DevOpsAccount>>(
            $"https://app.vssps.visualstudio.com/_apis/accounts?memberId={Uri.EscapeDataString(profile.Id)}&api-version=7.1");
        return accounts.Value.Select(a => a.AccountName).Order(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task<List<ProjectRef>> ProjectsAsync(CancellationToken ct = default)
        => Pages<ProjectRef>($"{client.BaseUrl}/_apis/projects?$top=100&api-version=7.1", ct);

    public Task<List<DevOpsEnvironment>> EnvironmentsAsync(string project, CancellationToken ct = default)
    {
        // With a PAT, environments are read from the pipelines area at a preview API version;
        // otherwise they come from the distributedtask area at 7.1.
        var area = client.UsesPat ? "pipelines" : "distributedtask";
        var version = client.UsesPat ? "7.2-preview.1" : "7.1";
        return Pages<DevOpsEnvironment>($"{client.BaseUrl}/{Uri.EscapeDataString(project)}/_apis/{area}/environments?$top=100&api-version={version}", ct);
    }

    public Task<List<BuildDefinitionRef>> PipelinesAsync(string project, CancellationToken ct = default)
        => Pages<BuildDefinitionRef>($"{client.BaseUrl}/{Uri.EscapeDataString(project)}/_apis/build/definitions?$top=100&api-version=7.1", ct);

    private async Task<List<T>> Pages<T>(string url, CancellationToken ct = default)
    {
        var values = new List<T>();
        var seen = new HashSet<string>();
        string? token = null;
        do
        {
            // The token is appended with "&", so the URL passed in must already carry a query
            // string, as every caller's does.
            var (page, header) = await client.GetAsync<ApiList<T>>(url + (token is null ? "" : $"&continuationToken={Uri.EscapeDataString(token)}"), ct);
            values.AddRange(page.Value);
            // An empty page ends paging even when a token is still present; otherwise the value
            // returned beside the page becomes the next token.
            token = page.Value.Count == 0 ? null : header;
            // A repeated token would loop forever.
            if (token is not null && !seen.Add(token))
                throw new InvalidOperationException("Azure DevOps repeated a page token. Retry synchronization.");
        } while (token is not null);
        return values;
    }
}

public sealed class DevOpsProfile { public string Id { get; set; } = ""; }
public sealed class DevOpsAccount
{
    public string AccountName { get; set; } = "";
}
