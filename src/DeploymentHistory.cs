/*
 * Exports the deployment records of one Azure DevOps environment as a single JSON array on
 * standard output. RunAsync checks the four arguments and reads the PAT from NORROMEX_PAT. It then
 * requests the environment's deployment records page by page, passing each response's continuation
 * token to the next request until none comes back. Failures become exit codes: 2 for bad usage or
 * a missing PAT, 130 for Ctrl+C, and 1 for a rejected PAT, HTTP errors, unexpected responses or
 * timeouts.
 */
using System.Net.Http;
using System.Text.Json;
using Norromex.Models;
using Norromex.Services;

internal static class DeploymentHistory
{
    public static async Task<int> RunAsync(string[] args, string usage)
    {
        // Accepts exactly "deployments <organization> <project> <environment-id>". The project
        // becomes a URL path segment, so "." and ".." are refused. The id must be a positive
        // integer, so "0" or "-3" prints the usage and returns 2.
        if (args is not { Length: 4 }
            || args[0] != "deployments"
            || !Program.ValidOrganization(args[1])
            || string.IsNullOrWhiteSpace(args[2])
            || args[2] is "." or ".."
            || !int.TryParse(args[3], out var environmentId)
            || environmentId <= 0)
        {
            Console.Error.WriteLine(usage);
            return 2;
        }
        var organization = args[1];
        var pat = Environment.GetEnvironmentVariable("NORROMEX_PAT");
        if (string.IsNullOrWhiteSpace(pat))
        {
            Console.Error.WriteLine("Set NORROMEX_PAT in this process environment to an Azure DevOps PAT with access to the project.");
            return 2;
        }
        using var cancellation = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive on Ctrl+C, so the pending request ends through
        // the token and the handler below can print "Cancelled." and return 130.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; cancellation.Cancel(); };
        try
        {
            using var client = AzureDevOpsClient.WithPat(organization, pat);
            // The project is escaped as one path segment, so spaces or slashes in the name stay
            // inside that segment.
            var endpoint = $"{client.BaseUrl}/{Uri.EscapeDataString(args[2])}/_apis/pipelines/environments/{environmentId}/environmentdeploymentrecords";
            var records = new List<JsonElement>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            string? continuationToken = null;
            do
            {
                var requestUrl = endpoint + "?top=100&api-version=7.2-preview.1";
                if (continuationToken != null) requestUrl += "&continuationToken=" + Uri.EscapeDataString(continuationToken);
                var page = await client.GetAsync<JsonElement>(requestUrl, cancellation.Token);
                // Any body other than an object holding a "value" array goes to the JsonException
                // handler as an unexpected response.
                if (page.Item1.ValueKind != JsonValueKind.Object
                    || !page.Item1.TryGetProperty("value", out var value)
                    || value.ValueKind != JsonValueKind.Array) throw new JsonException();
                records.AddRange(value.EnumerateArray());
                // An empty token counts as the last page, the same as a missing one.
                continuationToken = string.IsNullOrEmpty(page.Item2) ? null : page.Item2;
                // A token that was already seen would only request pages already collected, so a
                // repeat is also treated as an unexpected response.
                if (continuationToken != null && !seen.Add(continuationToken)) throw new JsonException();
            } while (continuationToken != null);
            Console.WriteLine(JsonSerializer.Serialize(records));
            return 0;
        }
        catch (UnauthorizedException)
        {
            Console.Error.WriteLine("Azure DevOps rejected the PAT. Check that it is valid for this organization.");
            return 1;
        }
        catch (HttpRequestException exception)
        {
            Console.Error.WriteLine(exception.StatusCode is { } status
                ? $"Azure DevOps request failed (HTTP {(int)status}). Check the project, Environment ID, and PAT access."
                : "Could not connect to Azure DevOps.");
            return 1;
        }
        catch (JsonException)
        {
            Console.Error.WriteLine("Azure DevOps returned an unexpected deployment history response.");
            return 1;
        }
        catch (OperationCanceledException)
        {
            // Only a Ctrl+C cancellation counts as "Cancelled." with 130; any other cancellation
            // is reported as a timeout with exit 1.
            Console.Error.WriteLine(cancellation.IsCancellationRequested ? "Cancelled." : "Azure DevOps request timed out.");
            return cancellation.IsCancellationRequested ? 130 : 1;
        }
    }
}
