/*
 * Lists the workspace's repositories and their Rel_ release tags through Bitbucket's paged JSON
 * API. Both list methods walk PagesAsync, which fetches one page at a time through the shared
 * HttpClient, yields each entry of its values array and then follows the next link. Each entry
 * becomes a record, with defaults where optional fields are absent. The client owns its
 * HttpClient, so Dispose releases it.
 */
using System.Text.Json.Nodes;

namespace Tea.Deploy.Cli;

/// <summary>
/// Bitbucket Cloud REST 2.0 for the examplehub workspace, with basic auth (email + app
/// password). The base URL comes from BB_API_URL, else api.bitbucket.org.
/// </summary>
internal sealed class BitbucketClient : IBitbucketClient
{
    private const string Workspace = "examplehub";
    private readonly HttpClient _http;

    public BitbucketClient(string email, string appPassword, HttpMessageHandler? handler = null)
        => _http = ClientHttp.Create(email, appPassword, handler);

    public static string BaseUrl => ClientHttp.BaseUrlFromEnv("BB_API_URL", "https://api.bitbucket.org");

    public async Task<List<BitbucketRepo>> ListReposAsync(CancellationToken ct = default)
    {
        var repos = new List<BitbucketRepo>();
        await foreach (var r in PagesAsync($"{BaseUrl}/2.0/repositories/{Workspace}?pagelen=100", ct))
        {
            repos.Add(new BitbucketRepo(
                (string)r["slug"]!,
                (string?)r["name"] ?? "",
                r["updated_on"] is { } updated ? updated.GetValue<DateTimeOffset>().UtcDateTime : null,
                (string?)r["mainbranch"]?["name"] ?? "main"));
        }

        return repos;
    }

    public async Task<List<ReleaseTag>> ListReleaseTagsAsync(string slug, int max = 200, CancellationToken ct = default)
    {
        // The q filter keeps tags whose name contains Rel_, and sort=-target.date asks for the
        // newest commits first, so when max cuts the list short the newest tags are the ones kept.
        var query = Uri.EscapeDataString("name ~ \"Rel_\"");
        var url = $"{BaseUrl}/2.0/repositories/{Workspace}/{Uri.EscapeDataString(slug)}/refs/tags?q={query}&sort=-target.date&pagelen=100";
        var tags = new List<ReleaseTag>();
        await foreach (var t in PagesAsync(url, ct))
        {
            // Names that are not exactly Rel_X.Y.Z.N (e.g. "Rel_8.1-beta") are skipped.
            if (TagMath.Parse((string?)t["name"]) is not { } parsed) continue;
            var target = t["target"];
            tags.Add(parsed with
            {
                CommitHash = (string?)target?["hash"],
                Date = target?["date"] is { } date ? date.GetValue<DateTimeOffset>().UtcDateTime : null,
                Message = (string?)t["message"],
            });
            // The count includes only parsed tags, not skipped names; leaving the loop here stops
            // the enumerator, so the rest of the page is not read and later pages are never
            // fetched.
            if (tags.Count >= max) break;
        }

        return tags;
    }

    /// <summary>The "values" of each page, following "next" until it is absent.</summary>
    private async IAsyncEnumerable<JsonNode> PagesAsync(string? url, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        while (url is not null)
        {
            var page = await ClientHttp.GetJsonAsync(_http, url, ct);
            foreach (var value in page?["values"]?.AsArray() ?? [])
            {
                yield return value!;
            }

            // A missing page or a missing next field ends the loop.
            url = (string?)page?["next"];
        }
    }

    public void Dispose() => _http.Dispose();
}
