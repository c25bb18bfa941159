using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>
/// Entry point: routes the arguments HelpText prints to the help, the version, --setup, --check,
/// --tagmath or the deploy walkthrough, and returns its exit code.
/// </summary>
internal static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Spectre's default enrichers take a JENKINS_URL variable for a CI run and turn prompts off,
        // but here JENKINS_URL is this tool's own setting.
        var console = AnsiConsole.Create(new AnsiConsoleSettings { Enrichment = new ProfileEnrichment { UseDefaultEnrichers = false } });
        var envConfigPath = Environment.GetEnvironmentVariable("TEA_DEPLOY_CONFIG") is { Length: > 0 } overridePath
            ? overridePath
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "tea.env.json");
        var stateFilePath = Path.Combine("release", "state.yaml");

        switch (args.FirstOrDefault())
        {
            case null or "--help" or "-h" or "/?":
                HelpText.Print(console);
                return 0;
            case "--version" or "-v":
                console.WriteLine($"tea-deploy {HelpText.ToolVersion}");
                return 0;
            case "--setup":
                return await SetupCommand.RunAsync(console, envConfigPath);
            case "--check":
                return await CheckCommand.RunAsync(console, envConfigPath, Walkthrough.DefaultBitbucketFactory, JiraClientFor, JenkinsClientFor);
            case "--tagmath":
                return await TagMathCommand.RunAsync(console, envConfigPath, stateFilePath, DateTime.UtcNow,
                    args.Contains("--no-jira-state"), Walkthrough.DefaultBitbucketFactory, JiraClientFor);
        }

        // The values of --jenkins-job and --staging-share are taken out, because the walkthrough
        // reads the slug as the first argument that does not start with "--".
        var rest = new List<string>();
        string? jenkinsJob = null;
        string? stagingShare = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--jenkins-job" && i + 1 < args.Length) jenkinsJob = args[++i];
            else if (args[i] == "--staging-share" && i + 1 < args.Length) stagingShare = args[++i];
            else rest.Add(args[i]);
        }

        var options = new WalkthroughOptions
        {
            Console = console,
            Args = rest,
            EnvConfigPath = envConfigPath,
            StateFilePath = stateFilePath,
            UtcNow = DateTime.UtcNow,
            NoTrigger = rest.Contains("--no-trigger"),
            TriggerOnly = rest.Contains("--trigger-only"),
            JenkinsJobOverride = jenkinsJob,
            JiraTicketClientFactory = JiraClientFor,
        };
        return await Walkthrough.RunAsync(stagingShare is null ? options : options with { ApplicationStagingShare = stagingShare });
    }

    /// <summary>Jira needs its base URL and API token; without them there is no Jira client.</summary>
    private static JiraClient? JiraClientFor(TeaEnvConfig env)
        => string.IsNullOrWhiteSpace(env.JIRA_BASE_URL) || string.IsNullOrWhiteSpace(env.JIRA_API_TOKEN)
            ? null
            : new JiraClient(env.JIRA_BASE_URL, env.JIRA_EMAIL, env.JIRA_API_TOKEN);

    /// <summary>As the walkthrough does: Jenkins only with JENKINS_TOKEN, as TEA_UID without its domain.</summary>
    private static IJenkinsClient? JenkinsClientFor(TeaEnvConfig env)
        => string.IsNullOrWhiteSpace(env.JENKINS_TOKEN)
            ? null
            : new JenkinsClient(Walkthrough.JenkinsBaseUrl, JenkinsClient.StripDomain(env.TEA_UID), env.JENKINS_TOKEN);
}
