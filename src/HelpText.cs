/*
 * Prints the tool's help screen to a Spectre.Console console. It draws a cyan title rule carrying
 * the version, then the usage, deploy-flag, example, configuration, network and learn-more
 * sections in a fixed order. All text is literal except ToolVersion, which is inserted into the
 * title. Spectre treats square brackets as markup tags, so any literal bracket added to these
 * strings must be written doubled.
 */
using Spectre.Console;

namespace Tea.Deploy.Cli;

internal static class HelpText
{
    /// <summary>Published version of the tea.deploy.cli tool.</summary>
    public const string ToolVersion = "0.4.6";

    /// <summary>
    /// Takes the console as a parameter instead of using the static AnsiConsole, so the whole
    /// screen goes to whichever IAnsiConsole the caller supplies. It returns nothing.
    /// </summary>
    public static void Print(IAnsiConsole console)
    {
        // Rule draws a full-width horizontal line with this title centred in it. The markup styles
        // the title text, and RuleStyle colours only the line. With ToolVersion "0.4.6" the
        // visible title is "tea-deploy  v0.4.6".
        console.Write(new Rule($"[bold cyan]tea-deploy[/]  [grey]v{ToolVersion}[/]").RuleStyle("cyan"));
        console.MarkupLine("[grey]Interactive CLI for the TEA SCM-Instructions release workflow.[/]");
        console.WriteLine();

        console.MarkupLine("[bold yellow]USAGE[/]");
        // Columns are aligned by hand-typed spaces. Markup tags take no screen width, so only the
        // text outside brackets counts toward alignment, and changing a command means re-padding
        // its line.
        console.MarkupLine("  [cyan]tea-deploy[/]                                    Show this help (no parameters = help).");
        console.MarkupLine("  [cyan]tea-deploy[/] [grey]<app-slug>[/]                       Walk through a deploy for that app.");
        console.MarkupLine("  [cyan]tea-deploy --pick[/]                             Pick the app from a drop-down.");
        console.MarkupLine("  [cyan]tea-deploy --setup[/]                            Interactive wizard to create or update the credentials file.");
        console.MarkupLine("  [cyan]tea-deploy --check[/]                            Test connectivity to Bitbucket, Jira, and Jenkins.");
        console.MarkupLine("  [cyan]tea-deploy --tagmath[/]                          Print tag math + current test/prod/training tags for every active app (auto-enriched from Jira DOS).");
        console.MarkupLine("  [cyan]tea-deploy --tagmath --no-jira-state[/]          Same but skip the Jira DOS lookup (show state.yaml values only).");
        console.MarkupLine("  [cyan]tea-deploy --help[/], [cyan]-h[/], [cyan]/?[/]                    Show this help.");
        console.MarkupLine("  [cyan]tea-deploy --version[/], [cyan]-v[/]                    Show the tool version.");
        console.WriteLine();

        console.MarkupLine("[bold yellow]DEPLOY FLAGS[/]  [grey](combine with <app-slug>)[/]");
        // This string has no $ prefix, so {JiraKey} prints literally as a placeholder name rather
        // than being filled in.
        console.MarkupLine("  [cyan]--jenkins-job[/] [grey]\"<name>\"[/]                Override the Jenkins job name (default: \"[grey]{JiraKey} Pipeline[/]\").");
        console.MarkupLine("  [cyan]--no-trigger[/]                             Skip the \"trigger tag creation?\" prompt.");
        console.MarkupLine("  [cyan]--trigger-only[/]                           Trigger the tag creation job and exit (no ticket).");
        // The C# escapes here print as \\server\path, a two-backslash UNC prefix followed by a
        // single-backslash separator.
        console.MarkupLine("  [cyan]--staging-share[/] [grey]\\\\server\\path[/]         Override the UNC share used for delta file discovery.");
        console.WriteLine();

        console.MarkupLine("[bold yellow]EXAMPLES[/]");
        console.MarkupLine("  [grey]tea-deploy spedcdrms[/]             Walk through a release for spedcdrms.");
        console.MarkupLine("  [grey]tea-deploy --pick[/]                Open the project drop-down.");
        console.MarkupLine("  [grey]tea-deploy --check[/]               Verify all backend systems are reachable.");
        console.MarkupLine("  [grey]tea-deploy --tagmath[/]             See current tags and bumps for every active app.");
        console.WriteLine();

        console.MarkupLine("[bold yellow]CONFIGURATION[/]");
        // The paths below are fixed text, not read from configuration, so they do not change when
        // TEA_DEPLOY_CONFIG points elsewhere.
        console.MarkupLine("  Credentials file:    [grey]C:\\Users\\admin\\.config\\tea.env.json[/]");
        console.MarkupLine("  Override path:       [grey]TEA_DEPLOY_CONFIG[/] (env var)");
        console.MarkupLine("  Per-app overrides:   [grey]apps.yaml[/]  (next to tea.env.json)");
        console.MarkupLine("  Per-app state:       [grey]release/state.yaml[/]  (in the repo)");
        console.WriteLine();

        console.MarkupLine("[bold yellow]NETWORK NOTES[/]");
        console.MarkupLine("  [bold]Jenkins and the UNC file share both require the TEA VPN.[/]");
        console.MarkupLine("  Tag math, lints, and ticket rendering still work without VPN.");
        // Only this line and the two after it describe delta discovery, and they are plain text
        // wrapped by hand across three MarkupLine calls.
        console.MarkupLine("  When on VPN and [grey]JENKINS_TOKEN[/] is configured, delta files are discovered");
        console.MarkupLine("  automatically from the Jenkins workspace (or the ApplicationStaging share as");
        console.MarkupLine("  a fallback) and inserted into the ticket body.");
        console.MarkupLine("  Bitbucket Cloud and Jira Cloud need only the public internet.");
        console.MarkupLine("  Run [cyan]tea-deploy --check[/] for an explicit connectivity report.");
        console.WriteLine();

        console.MarkupLine("[bold yellow]LEARN MORE[/]");
        console.MarkupLine("  Direction:  [grey]C:\\App\\AI\\Deploy\\DIRECTIONS.md[/]");
        console.MarkupLine("  Source:     [grey]C:\\TEA\\tea.deploy.cli[/]");
    }
}
