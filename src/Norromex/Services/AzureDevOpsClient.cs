using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Norromex.Services;

/// <summary>
/// The REST client of one Azure DevOps organization. Bodies are camelCase JSON; each call returns
/// the deserialized body with the continuation token header of the response.
/// </summary>
public sealed class AzureDevOpsClient : IDisposable
{
    private const string AccountsHost = "https://app.vssps.visualstudio.com";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient http = new();

    private AzureDevOpsClient(string organization, string pat)
    {
        BaseUrl = (Server ?? "https://dev.azure.com") + "/" + organization;
        UsesPat = true;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(":" + pat)));
    }

    /// <summary>The organization's URL, e.g. https://dev.azure.com/contoso.</summary>
    public string BaseUrl { get; }
    public bool UsesPat { get; }

    /// <summary>
    /// NORROMEX_SERVER, when set, replaces both Azure DevOps hosts, e.g. http://127.0.0.1:5080
    /// gives the organization URL http://127.0.0.1:5080/contoso.
    /// </summary>
    private static string? Server => Environment.GetEnvironmentVariable("NORROMEX_SERVER") is { Length: > 0 } server ? server.TrimEnd('/') : null;

    public static AzureDevOpsClient WithPat(string organization, string pat) => new(organization, pat);

    public Task<(T, string?)> GetAsync<T>(string url, CancellationToken ct = default)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Get, Route(url)), ct);

    public Task<(T, string?)> PatchAsync<T>(string url, object body, CancellationToken ct)
        => SendAsync<T>(new HttpRequestMessage(HttpMethod.Patch, Route(url)) { Content = JsonContent.Create(body, options: JsonOptions) }, ct);

    private static string Route(string url)
        => Server is { } server && url.StartsWith(AccountsHost + "/", StringComparison.OrdinalIgnoreCase) ? server + url[AccountsHost.Length..] : url;

    /// <summary>
    /// A 401 throws <see cref="UnauthorizedException" />, another failed status an
    /// <see cref="HttpRequestException" /> with its status code, and a body that is not the
    /// expected JSON a <see cref="JsonException" />.
    /// </summary>
    private async Task<(T, string?)> SendAsync<T>(HttpRequestMessage request, CancellationToken ct)
    {
        using (request)
        using (HttpResponseMessage response = await http.SendAsync(request, ct))
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UnauthorizedException();
            }
            response.EnsureSuccessStatusCode();
            T body = await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct) ?? throw new JsonException("The response body is empty.");
            return (body, response.Headers.TryGetValues("x-ms-continuationtoken", out IEnumerable<string>? tokens) ? tokens.FirstOrDefault() : null);
        }
    }

    public void Dispose() => http.Dispose();
}

/// <summary>Azure DevOps answered 401: the PAT is missing, wrong, expired or lacks access.</summary>
public sealed class UnauthorizedException() : Exception("Azure DevOps rejected the credentials.");
