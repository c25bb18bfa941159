/*
 * Provides fakes for the Bitbucket, Jenkins and Jira client interfaces that record calls and
 * return scripted data. A StubHandler scripts HttpClient responses for the real clients. A Harness
 * builds a temp folder, a TestConsole and WalkthroughOptions wired to the fakes. Tests fill the
 * fakes, queue keystrokes with Answer, run a command, then read Output and the files under Dir.
 */
using System.Net;
using Spectre.Console.Testing;

// Tests change process-wide environment variables (PATH, TEA_* keys), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tea.Deploy.Cli.Tests;

internal sealed class FakeBitbucket : IBitbucketClient
{
    /// <summary>
    /// Repos and tag lists are returned as copies, so the code under test cannot change the
    /// scripted data. An unknown slug yields an empty list, and max is ignored.
    /// </summary>
    public List<BitbucketRepo> Repos { get; } = [];
    public Dictionary<string, List<ReleaseTag>> Tags { get; } = new();

    public Task<List<BitbucketRepo>> ListReposAsync(CancellationToken ct = default) => Task.FromResult(Repos.ToList());
    public Task<List<ReleaseTag>> ListReleaseTagsAsync(string slug, int max = 200, CancellationToken ct = default)
        => Task.FromResult(Tags.TryGetValue(slug, out var t) ? t.ToList() : []);
    public void Dispose() { }
}

internal sealed class FakeJenkins : IJenkinsClient
{
    /// <summary>
    /// Lookups build the same key, so a job or tag that is not scripted gives an empty list.
    /// </summary>
    public Dictionary<string, List<string>> Workspace { get; } = new();   // "job|tag" → files
    public string? JobForSlug { get; set; }
    public List<(string Job, Dictionary<string, string> Parameters)> Triggered { get; } = [];
    /// <summary>
    /// The job name is recorded before Error is thrown, so tests can see which job was tried even
    /// when the call fails.
    /// </summary>
    public List<string> WorkspaceJobsAsked { get; } = [];
    public HttpRequestException? Error { get; set; }   // thrown by the job lookup, workspace and poll calls

    public Task<List<string>> GetWorkspaceDeltaFilesAsync(string jobName, string releaseTag, CancellationToken ct = default)
    {
        WorkspaceJobsAsked.Add(jobName);
        if (Error is not null) throw Error;
        return Task.FromResult(Workspace.TryGetValue($"{jobName}|{releaseTag}", out var f) ? f : []);
    }
    /// <summary>
    /// No latest build is ever known, and the job list is always the single entry job.
    /// </summary>
    public Task<JenkinsBuildInfo?> GetLatestBuildAsync(string jobName, CancellationToken ct = default) => Task.FromResult<JenkinsBuildInfo?>(null);
    public Task<int?> TriggerBuildAsync(string jobName, Dictionary<string, string> parameters, CancellationToken ct = default)
    {
        // Every trigger is recorded and reported as build 7, whether or not Error is set.
        Triggered.Add((jobName, parameters));
        return Task.FromResult<int?>(7);
    }
    public Task<JenkinsBuildStatus> PollBuildStatusAsync(string jobName, int buildNumber, CancellationToken ct = default)
        => Error is null ? Task.FromResult(JenkinsBuildStatus.Success) : Task.FromException<JenkinsBuildStatus>(Error);
    public Task<string?> FindJobForSlugAsync(string slug, CancellationToken ct = default)
        => Error is null ? Task.FromResult(JobForSlug) : Task.FromException<string?>(Error);
    public Task<List<string>> ListAllJobNamesAsync(CancellationToken ct = default) => Task.FromResult(new List<string> { "job" });
    public void Dispose() { }
}

internal sealed class FakeJira : IJiraTicketClient, IJiraStateClient
{
    public List<JiraIssueRequest> Created { get; } = [];
    public List<(string From, string To, string Type)> Links { get; } = [];
    public Dictionary<string, JiraDeployedTags> Deployed { get; } = new();

    /// <summary>
    /// The current user is always acc-1, which the assignee assertions expect.
    /// </summary>
    public Task<string?> GetCurrentUserAccountIdAsync(CancellationToken ct = default) => Task.FromResult<string?>("acc-1");
    public Task<JiraCreatedTicket> CreateIssueAsync(JiraIssueRequest req, CancellationToken ct = default)
    {
        Created.Add(req);
        // Keys count up from 41 after the add: the first issue is DOS-41 and the second DOS-42.
        return Task.FromResult(new JiraCreatedTicket($"DOS-{Created.Count + 40}", "self"));
    }
    public Task LinkIssuesAsync(string fromKey, string toKey, string linkType = "relates to", CancellationToken ct = default)
    {
        Links.Add((fromKey, toKey, linkType));
        return Task.CompletedTask;
    }
    /// <summary>
    /// An unscripted slug reports no deployed tags in any slot.
    /// </summary>
    public Task<JiraDeployedTags> GetDeployedTagsAsync(string slug, CancellationToken ct = default)
        => Task.FromResult(Deployed.TryGetValue(slug, out var d) ? d : new JiraDeployedTags(null, null, null));
    public void Dispose() { }
}

/// <summary>Answers each request with the function's response, and keeps the requests and bodies.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Requests keep send order. The body is captured as text, or null when there is no
        // content, so tests can parse what a client posted.
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return respond(request);
    }

    /// <summary>
    /// Callers pass a status for non-200 answers. The Jenkins workspace test also uses this for a
    /// plain-text body.
    /// </summary>
    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json) };
}

/// <summary>A temp folder with a credentials file, a TestConsole and fakes, wired as Program wires the real ones.</summary>
internal sealed class Harness : IDisposable
{
    /// <summary>
    /// A fixed clock keeps date output and the activity window repeatable. spedcdrms was updated
    /// one day before it and oldapp ninety days before.
    /// </summary>
    public static readonly DateTime Now = new(2026, 3, 2, 12, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// Each Harness gets its own temp folder, which Dispose deletes recursively.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("tea-test").FullName;
    public TestConsole Console { get; } = new();
    public FakeBitbucket Bitbucket { get; } = new();
    public FakeJenkins? Jenkins { get; set; }
    public FakeJira? Jira { get; set; }
    public string EnvPath => Path.Combine(Dir, "tea.env.json");
    public string StatePath => Path.Combine(Dir, "release", "state.yaml");
    public string AppsPath => Path.Combine(Dir, "apps.yaml");

    public Harness(bool credentials = true)
    {
        // Interactive lets prompts take the queued keys. The wide profile keeps table rows on one
        // line for the regex assertions.
        Console.Profile.Capabilities.Interactive = true;
        Console.Profile.Width = 200;
        // credentials false writes no env file, for the setup and missing-credential cases.
        if (credentials) File.WriteAllText(EnvPath, """{"JIRA_EMAIL":"dev@example.com","BB_PASS":"pw"}""");
        Bitbucket.Repos.Add(new BitbucketRepo("spedcdrms", "SPED", Now.AddDays(-1), "main"));
        Bitbucket.Repos.Add(new BitbucketRepo("oldapp", "Old", Now.AddDays(-90), "main"));
        Bitbucket.Tags["spedcdrms"] = [Tag("Rel_8.43.6.4"), Tag("Rel_8.43.6.5"), Tag("Rel_8.9.0.0")];
    }

    /// <summary>
    /// Parse returns null for a bad name, hence the null-forgiving operator. The with expression
    /// sets a fixed commit hash on the parsed tag.
    /// </summary>
    public static ReleaseTag Tag(string name) => TagMath.Parse(name)! with { CommitHash = "abcdef123456" };

    /// <summary>
    /// Every path points into the temp folder and every factory at the harness's fakes. Jenkins and
    /// Jira stay null unless a test assigns them, so their factories then return null.
    /// </summary>
    public WalkthroughOptions Options(params string[] args) => new()
    {
        Console = Console,
        Args = args,
        EnvConfigPath = EnvPath,
        StateFilePath = StatePath,
        OutputDir = Dir,
        UtcNow = Now,
        ApplicationStagingShare = Path.Combine(Dir, "share"),
        SkipClipboard = true,
        BitbucketClientFactory = _ => Bitbucket,
        JenkinsClientFactory = _ => Jenkins,
        JiraTicketClientFactory = _ => Jira,
    };

    /// <summary>Queues answers: a ConsoleKey is pressed, a string is typed and entered.</summary>
    public Harness Answer(params object[] inputs)
    {
        foreach (var input in inputs)
        {
            // Inputs are queued in order. Anything other than a ConsoleKey must be a string, or
            // the cast throws.
            if (input is ConsoleKey key) Console.Input.PushKey(key);
            else Console.Input.PushTextWithEnter((string)input);
        }

        return this;
    }

    public string Output => Console.Output;

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
