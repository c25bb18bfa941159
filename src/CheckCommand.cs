/*
 * Loads the credentials with their sources, prints a key/source table, then probes each service
 * once through a client built by the given factory. Each probe disposes its client and reports OK,
 * not configured or FAIL. The results are combined with AND, so one failure gives exit code 1
 * while an unconfigured service does not.
 */
using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>
/// --check: shows where each credential came from (never its value), then tries Bitbucket, Jira
/// and Jenkins once each. Exit code 1 when any of them failed.
/// </summary>
internal static class CheckCommand
{
    public static async Task<int> RunAsync(
        IAnsiConsole console,
        string envConfigPath,
        Func<TeaEnvConfig, IBitbucketClient> bitbucketFactory,
        Func<TeaEnvConfig, IJiraTicketClient?> jiraFactory,
        Func<TeaEnvConfig, IJenkinsClient?> jenkinsFactory)
    {
        console.Write(new Rule("[bold cyan]tea-deploy --check[/]").RuleStyle("cyan"));
        var (env, sources) = await TeaConfigLoader.LoadWithSourcesAsync(envConfigPath);

        console.MarkupLine($"Credentials file: [cyan]{Markup.Escape(envConfigPath)}[/]");
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey)
            .AddColumn("[grey]key[/]").AddColumn("[grey]source[/]");
        foreach (var (key, source) in sources)
        {
            table.AddRow(key, source == ConfigSource.NotSet ? "[grey]NotSet[/]" : source.ToString());
        }

        console.Write(table);
        console.WriteLine();

        // Every probe runs even after an earlier one failed, because &= always evaluates the
        // awaited call before combining.
        var ok = await ProbeAsync(console, "Bitbucket Cloud", BitbucketClient.BaseUrl, false,
            bitbucketFactory(env), async c => await c.ListReposAsync());
        ok &= await ProbeAsync(console, "Jira Cloud", env.JIRA_BASE_URL, false,
            jiraFactory(env), async c => await c.GetCurrentUserAccountIdAsync());
        ok &= await ProbeAsync(console, "Jenkins", Walkthrough.JenkinsBaseUrl, true,
            jenkinsFactory(env), async c => await c.ListAllJobNamesAsync());
        return ok ? 0 : 1;
    }

    /// <summary>False only when the client exists and its call failed.</summary>
    private static async Task<bool> ProbeAsync<T>(IAnsiConsole console, string service, string url, bool requiresVpn, T? client, Func<T, Task> call)
        where T : class, IDisposable
    {
        // A null client means the factory found the service unconfigured, which counts as a pass
        // so it cannot fail the check.
        if (client is null)
        {
            console.MarkupLine($"[grey]--[/] {service}: not configured");
            return true;
        }

        // From here the probe owns the client and disposes it on both the success and the failure
        // path.
        using (client)
        {
            try
            {
                await call(client);
                console.MarkupLine($"[green]OK[/] {service} ([cyan]{Markup.Escape(url)}[/])");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception, not only an HTTP error, marks this service failed without
                // stopping the remaining probes.
                console.MarkupLine($"[red]FAIL[/] {service}");
                Walkthrough.PrintFriendly(console, ex, service, url, requiresVpn);
                return false;
            }
        }
    }
}
