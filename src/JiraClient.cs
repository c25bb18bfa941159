/*
 * Wraps the Jira endpoints the tool uses: the current user's account id, issue creation, issue
 * links, and a lookup of the release tag last recorded for each environment. Issue fields are sent
 * as a dictionary so the request's custom fields sit beside the standard ones.
 * GetDeployedTagsAsync runs one search per environment, one after another, and each search returns
 * only the newest matching DOS issue.
 */
using System.Text.Json.Nodes;

namespace Tea.Deploy.Cli;

/// <summary>Jira Cloud REST v3 with basic auth (email + API token) against JIRA_BASE_URL.</summary>
internal sealed class JiraClient : IJiraTicketClient, IJiraStateClient
{
    private readonly HttpClient _http;
    private readonly string _baseUrl;

    public JiraClient(string baseUrl, string email, string apiToken, HttpMessageHandler? handler = null)
    {
        _baseUrl = baseUrl.TrimEnd('/');
        _http = ClientHttp.Create(email, apiToken, handler);
    }

    public async Task<string?> GetCurrentUserAccountIdAsync(CancellationToken ct = default)
        => (string?)(await ClientHttp.GetJsonAsync(_http, $"{_baseUrl}/rest/api/3/myself", ct))?["accountId"];

    public async Task<JiraCreatedTicket> CreateIssueAsync(JiraIssueRequest req, CancellationToken ct = default)
    {
        var fields = new Dictionary<string, object>
        {
            ["project"] = new { key = req.ProjectKey },
            ["issuetype"] = new { id = req.IssueTypeId },
            ["summary"] = req.Summary,
            ["description"] = req.Description,
        };
        if (req.AssigneeAccountId is not null) fields["assignee"] = new { accountId = req.AssigneeAccountId };
        // Custom fields are written last, so a custom entry that uses a standard field's key
        // replaces it.
        foreach (var (key, value) in req.CustomFields) fields[key] = value;

        var created = await ClientHttp.PostJsonAsync(_http, $"{_baseUrl}/rest/api/3/issue", new { fields }, ct);
        // The new issue's key is required; a missing self link becomes an empty string.
        return new JiraCreatedTicket((string)created!["key"]!, (string?)created["self"] ?? "");
    }

    /// <summary>"relates to" is how Jira's link type "Relates" reads; other names go as given.</summary>
    public async Task LinkIssuesAsync(string fromKey, string toKey, string linkType = "relates to", CancellationToken ct = default)
    {
        var name = string.Equals(linkType, "relates to", StringComparison.OrdinalIgnoreCase) ? "Relates" : linkType;
        await ClientHttp.PostJsonAsync(_http, $"{_baseUrl}/rest/api/3/issueLink", new
        {
            type = new { name },
            inwardIssue = new { key = fromKey },
            outwardIssue = new { key = toKey },
        }, ct);
    }

    /// <summary>Per environment, the release tag of the newest DOS ticket of its issue type for this app.</summary>
    public async Task<JiraDeployedTags> GetDeployedTagsAsync(string slug, CancellationToken ct = default)
        => new(await LatestTagAsync(slug, "test", ct), await LatestTagAsync(slug, "prod", ct), await LatestTagAsync(slug, "training", ct));

    private async Task<string?> LatestTagAsync(string slug, string env, CancellationToken ct)
    {
        // The DOS issue type comes from DosTicketRenderer.MapEnv, so test, prod and training each
        // search their own issue type.
        var issueTypeId = DosTicketRenderer.MapEnv(env).issueTypeId;
        // The ~ on cf[11067] is a text match, not equality; ORDER BY created DESC together with
        // maxResults=1 leaves only the newest issue.
        var jql = $"project = DOS AND issuetype = {issueTypeId} AND cf[11067] ~ \"{slug}\" ORDER BY created DESC";
        var result = await ClientHttp.GetJsonAsync(_http,
            $"{_baseUrl}/rest/api/3/search/jql?jql={Uri.EscapeDataString(jql)}&maxResults=1&fields=customfield_11220", ct);
        // No matching issue, or an empty customfield_11220, gives null, and TagMathCommand then
        // shows the state.yaml value instead.
        return (string?)result?["issues"]?.AsArray().FirstOrDefault()?["fields"]?["customfield_11220"];
    }

    public void Dispose() => _http.Dispose();
}
