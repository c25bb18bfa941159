/*
 * Prints one table row for each active repository: its highest Rel_ tag, the hotfix and minor tags
 * TagMath derives from it, and the tag each environment has. Credentials are checked first; then
 * the Bitbucket client and, unless --no-jira-state is given, the Jira client are created and
 * disposed at the end. For each app Jira's answer wins over release/state.yaml, and '-' is shown
 * when neither knows. A Jira failure affects only that app's row, but a Bitbucket failure ends the
 * run with exit code 1 and no table.
 */
using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>
/// --tagmath: for every active app, its latest Rel_ tag, the hotfix and minor bumps, and the tags
/// on test, prod and training: Jira DOS's where it has one, else release/state.yaml's.
/// </summary>
internal static class TagMathCommand
{
    public static async Task<int> RunAsync(
        IAnsiConsole console,
        string envConfigPath,
        string stateFilePath,
        DateTime utcNow,
        bool noJiraState,
        Func<TeaEnvConfig, IBitbucketClient> bitbucketFactory,
        Func<TeaEnvConfig, IJiraStateClient?> jiraStateFactory)
    {
        var env = await TeaConfigLoader.LoadAsync(envConfigPath);
        if (!TeaConfigLoader.HasMinimumCredentials(env))
        {
            console.MarkupLine("[red]Missing required credentials (JIRA_EMAIL, BB_PASS).[/]");
            console.MarkupLine("Run [cyan]tea-deploy --setup[/] or set the variables in your environment.");
            return 1;
        }

        using var bb = bitbucketFactory(env);
        // The flag and a null from the factory both lead to state.yaml values only; using accepts
        // a null client.
        using var jira = noJiraState ? null : jiraStateFactory(env);
        if (jira is null)
        {
            console.MarkupLine("[grey]Showing release/state.yaml values only (no Jira DOS lookup).[/]");
        }

        var states = await StateFile.ReadAsync(stateFilePath);
        var table = new Table().Border(TableBorder.Rounded).BorderColor(Color.Grey);
        foreach (var column in new[] { "app", "latest", "hotfix", "minor", "test", "prod", "training" })
        {
            table.AddColumn($"[grey]{column}[/]");
        }

        try
        {
            // Active apps by the pick list's rule: updated in the last 30 days, else all of them.
            var repos = (await bb.ListReposAsync()).OrderByDescending(r => r.UpdatedOn ?? DateTime.MinValue).ToList();
            // The cutoff is 30 days before utcNow, so a repo updated 31 days earlier is not
            // active, and a repo with no update date counts as never updated.
            var active = repos.Where(r => (r.UpdatedOn ?? DateTime.MinValue) >= utcNow.AddDays(-30)).ToList();

            foreach (var repo in active.Count > 0 ? active : repos)
            {
                var state = states.TryGetValue(repo.Slug, out var s) ? s : new ReleaseState();
                JiraDeployedTags? deployed = null;
                try
                {
                    deployed = jira is null ? null : await jira.GetDeployedTagsAsync(repo.Slug);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    console.MarkupLine($"[yellow]Jira DOS lookup failed for {Markup.Escape(repo.Slug)}; showing state.yaml values.[/]");
                }

                var test = deployed?.Test ?? state.Test ?? "-";
                var prod = deployed?.Prod ?? state.Prod ?? "-";
                var training = deployed?.Training ?? state.Training ?? "-";

                // Max uses version order, not Bitbucket's date order; an empty list gives null.
                var latest = (await bb.ListReleaseTagsAsync(repo.Slug, 200)).Max(ReleaseTagComparer.Instance);
                if (latest is null)
                {
                    table.AddRow(repo.Slug, "[grey](no Rel_ tags)[/]", "", "", test, prod, training);
                    continue;
                }

                var (_, hotfix, minor) = TagMath.Suggest("test", latest, state);
                table.AddRow(repo.Slug, latest.Name, hotfix.Name, minor.Name, test, prod, training);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Walkthrough.PrintFriendly(console, ex, "Bitbucket Cloud", BitbucketClient.BaseUrl, requiresVpn: false);
            return 1;
        }

        console.Write(table);
        return 0;
    }
}
