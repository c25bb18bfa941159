/*
 * Declares the contracts through which the CLI reaches a build server, an issue tracker and a
 * source host, plus two enums for build state and config origin; all four interfaces extend
 * IDisposable, and every async member takes an optional cancellation token.
 */
using System.Text.Json.Serialization;
using Spectre.Console;

namespace Tea.Deploy.Cli;

internal interface IJenkinsClient : IDisposable
{
    Task<List<string>> GetWorkspaceDeltaFilesAsync(string jobName, string releaseTag, CancellationToken ct = default);
    Task<JenkinsBuildInfo?> GetLatestBuildAsync(string jobName, CancellationToken ct = default);
    /// <summary>
    /// The nullable int result can feed the buildNumber of PollBuildStatusAsync, so callers must
    /// handle null before polling.
    /// </summary>
    Task<int?> TriggerBuildAsync(string jobName, Dictionary<string, string> parameters, CancellationToken ct = default);
    Task<JenkinsBuildStatus> PollBuildStatusAsync(string jobName, int buildNumber, CancellationToken ct = default);
    Task<string?> FindJobForSlugAsync(string slug, CancellationToken ct = default);
    Task<List<string>> ListAllJobNamesAsync(CancellationToken ct = default);
}

internal interface IJiraTicketClient : IDisposable
{
    Task<string?> GetCurrentUserAccountIdAsync(CancellationToken ct = default);
    Task<JiraCreatedTicket> CreateIssueAsync(JiraIssueRequest req, CancellationToken ct = default);
    /// <summary>
    /// linkType defaults to "relates to" when callers omit it.
    /// </summary>
    Task LinkIssuesAsync(string fromKey, string toKey, string linkType = "relates to", CancellationToken ct = default);
}

internal interface IBitbucketClient : IDisposable
{
    Task<List<BitbucketRepo>> ListReposAsync(CancellationToken ct = default);
    /// <summary>
    /// max defaults to 200 tags.
    /// </summary>
    Task<List<ReleaseTag>> ListReleaseTagsAsync(string slug, int max = 200, CancellationToken ct = default);
}

internal interface IJiraStateClient : IDisposable
{
    Task<JiraDeployedTags> GetDeployedTagsAsync(string slug, CancellationToken ct = default);
}

/// <summary>
/// Pending is the first member, so default(JenkinsBuildStatus) is Pending.
/// </summary>
internal enum JenkinsBuildStatus { Pending, Running, Success, Failure, Aborted, Unknown }

/// <summary>
/// NotSet is the first member, so an unassigned ConfigSource reads as NotSet.
/// </summary>
internal enum ConfigSource { NotSet, MachineEnv, UserEnv, ConfigFile, SessionEnv }
