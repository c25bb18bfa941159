using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>
/// Everything Walkthrough.RunAsync needs from its caller. Program fills it from the command line;
/// tests hand in a TestConsole and fake clients through the factories.
/// </summary>
internal sealed record WalkthroughOptions
{
    public required IAnsiConsole Console { get; init; }
    /// <summary>The arguments less the values of --jenkins-job and --staging-share.</summary>
    public IReadOnlyList<string> Args { get; init; } = [];
    public required string EnvConfigPath { get; init; }
    /// <summary>Null means apps.yaml next to the credentials file.</summary>
    public string? AppsConfigPathOverride { get; init; }
    public string StateFilePath { get; init; } = Path.Combine("release", "state.yaml");
    public string OutputDir { get; init; } = ".";
    public DateTime UtcNow { get; init; } = DateTime.UtcNow;
    public bool NoTrigger { get; init; }
    public bool TriggerOnly { get; init; }
    public string? JenkinsJobOverride { get; init; }
    public string ApplicationStagingShare { get; init; } = @"\\fileserver\ApplicationStaging";
    public bool SkipClipboard { get; init; }

    /// <summary>Null builds the real BitbucketClient.</summary>
    public Func<TeaEnvConfig, IBitbucketClient>? BitbucketClientFactory { get; init; }
    /// <summary>Null builds the real JenkinsClient when JENKINS_TOKEN is set.</summary>
    public Func<TeaEnvConfig, IJenkinsClient?>? JenkinsClientFactory { get; init; }
    /// <summary>Jira is reachable only through this factory; null or a null result means no Jira.</summary>
    public Func<TeaEnvConfig, IJiraTicketClient?>? JiraTicketClientFactory { get; init; }
}
