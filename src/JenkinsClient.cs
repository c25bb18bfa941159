/*
 * Talks to a Jenkins server to find the job that builds a repository, list the delta files in a
 * job's workspace, start a parameterised build and follow it to a result. Job-specific URLs are
 * built by Job from the trimmed base URL. FindJobForSlugAsync combines ListAllJobNamesAsync and
 * GetLatestBuildAsync and matches each build's git remotes against the slug. TriggerBuildAsync
 * returns the build number that PollBuildStatusAsync takes, and a 404 on a build or queue item
 * reads as not there yet rather than as an error.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Tea.Deploy.Cli;

/// <summary>The last build of a Jenkins job: its number and the git remote URLs it built from.</summary>
internal sealed record JenkinsBuildInfo(int Number, IReadOnlyList<string> RemoteUrls);

/// <summary>
/// Jenkins remote API with basic auth (user name + API token). Job names are path-escaped, since
/// they hold spaces and brackets.
/// </summary>
internal sealed class JenkinsClient : IJenkinsClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public JenkinsClient(string baseUrl, string username, string token, HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = ClientHttp.Create(username, token, handler);
    }

    /// <summary>"DOMAIN\user" and "user@domain" both give "user".</summary>
    public static string StripDomain(string user)
    {
        // Keeps what follows the last backslash, then what precedes the first @, so
        // "DOMAIN\name@host" gives "name"; a name with neither is returned unchanged.
        var name = user.Contains('\\') ? user[(user.LastIndexOf('\\') + 1)..] : user;
        return name.Contains('@') ? name[..name.IndexOf('@')] : name;
    }

    private string Job(string jobName) => $"{_baseUrl}/job/{Uri.EscapeDataString(jobName)}";

    public async Task<List<string>> ListAllJobNamesAsync(CancellationToken ct = default)
    {
        // The tree query, tree=jobs[name] escaped, asks only for the names of the top-level items;
        // jobs inside folders are not listed.
        var root = await ClientHttp.GetJsonAsync(_http, $"{_baseUrl}/api/json?tree=jobs%5Bname%5D", ct);
        return (root?["jobs"]?.AsArray() ?? []).Select(j => (string?)j?["name"]).OfType<string>().ToList();
    }

    public async Task<JenkinsBuildInfo?> GetLatestBuildAsync(string jobName, CancellationToken ct = default)
    {
        var build = await ClientHttp.GetJsonAsync(_http, $"{Job(jobName)}/lastBuild/api/json", ct, notFoundIsNull: true);
        // A job with no builds yet answers 404, which gives null here.
        if (build?["number"] is not { } number) return null;

        var urls = (build["actions"]?.AsArray() ?? [])
            .SelectMany(a => a?["remoteUrls"]?.AsArray() ?? [])
            .Select(u => (string?)u)
            .OfType<string>()
            .ToList();
        return new JenkinsBuildInfo((int)number, urls);
    }

    /// <summary>The first job whose last build came from a remote whose slug is this one.</summary>
    public async Task<string?> FindJobForSlugAsync(string slug, CancellationToken ct = default)
    {
        // Jobs are checked one at a time, and each check costs a request, so the time grows with
        // the number of jobs.
        foreach (var job in await ListAllJobNamesAsync(ct))
        {
            var build = await GetLatestBuildAsync(job, ct);
            if (build is not null && build.RemoteUrls.Any(u => string.Equals(GitHelper.ParseSlug(u), slug, StringComparison.OrdinalIgnoreCase)))
            {
                return job;
            }
        }

        return null;
    }

    /// <summary>The file names in the workspace's {tag}/Database folder; folders are left out.</summary>
    public async Task<List<string>> GetWorkspaceDeltaFilesAsync(string jobName, string releaseTag, CancellationToken ct = default)
    {
        // The *plain* suffix asks for a plain-text listing with one name per line; folder names
        // end in '/'. A missing folder gives an empty list rather than an error.
        using var resp = await _http.GetAsync($"{Job(jobName)}/ws/{Uri.EscapeDataString(releaseTag)}/Database/*plain*", ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return [];
        resp.EnsureSuccessStatusCode();

        var listing = await resp.Content.ReadAsStringAsync(ct);
        return listing.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(name => !name.EndsWith('/'))
            .ToList();
    }

    public async Task<int?> TriggerBuildAsync(string jobName, Dictionary<string, string> parameters, CancellationToken ct = default)
    {
        using var resp = await _http.PostAsync($"{Job(jobName)}/buildWithParameters", new FormUrlEncodedContent(parameters), ct);
        resp.EnsureSuccessStatusCode();
        // Without a Location header there is no queue item to follow, so no build number can be
        // returned.
        if (resp.Headers.Location is not { } location) return null;

        // The queue item gets its build number once Jenkins starts the build.
        var queueItem = new Uri(new Uri(_baseUrl + "/"), location).AbsoluteUri.TrimEnd('/') + "/api/json";
        // At most ten reads, one second apart after the first, so about nine seconds of waiting; a
        // build still queued after that gives null, not an error.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (attempt > 0) await Task.Delay(1000, ct);
            var item = await ClientHttp.GetJsonAsync(_http, queueItem, ct, notFoundIsNull: true);
            if (item?["executable"]?["number"] is { } number) return (int)number;
        }

        return null;
    }

    public async Task<JenkinsBuildStatus> PollBuildStatusAsync(string jobName, int buildNumber, CancellationToken ct = default)
    {
        var build = await ClientHttp.GetJsonAsync(_http, $"{Job(jobName)}/{buildNumber}/api/json", ct, notFoundIsNull: true);
        if (build is null) return JenkinsBuildStatus.Pending;
        if (build["building"]?.GetValue<bool>() == true) return JenkinsBuildStatus.Running;

        return (string?)build["result"] switch
        {
            "SUCCESS" => JenkinsBuildStatus.Success,
            "FAILURE" or "UNSTABLE" => JenkinsBuildStatus.Failure,
            "ABORTED" => JenkinsBuildStatus.Aborted,
            _ => JenkinsBuildStatus.Unknown,
        };
    }

    public void Dispose() => _http.Dispose();
}
