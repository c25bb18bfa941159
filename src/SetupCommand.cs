/*
 * Edits the credentials JSON file interactively, with one prompt for each entry in Keys, then
 * reloads it to report whether the minimum credentials are present. The file is read as a
 * JsonObject, so keys that are not in Keys survive the rewrite. A file whose top level is not an
 * object is replaced by a new object.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>
/// --setup: asks for each credential the jobs read, with the file's current value as the default
/// (secrets masked and kept when left blank), keeps the file's other keys and writes it.
/// </summary>
internal static class SetupCommand
{
    /// <summary>
    /// This order is the prompt order; Secret marks the entries whose input is masked and never
    /// offered as a default.
    /// </summary>
    private static readonly (string Key, string Label, bool Secret)[] Keys =
    [
        ("JIRA_EMAIL", "Atlassian account email (Jira and Bitbucket)", false),
        ("BB_PASS", "Bitbucket app password", true),
        ("JIRA_BASE_URL", "Jira base URL (e.g. https://yourorg.atlassian.net)", false),
        ("JIRA_API_TOKEN", "Jira API token", true),
        ("JENKINS_TOKEN", "Jenkins API token", true),
        ("TEA_UID", "TEA domain user for Jenkins (DOMAIN\\user)", false),
    ];

    public static async Task<int> RunAsync(IAnsiConsole console, string envConfigPath)
    {
        console.Write(new Rule("[bold cyan]tea-deploy --setup[/]").RuleStyle("cyan"));
        console.MarkupLine($"Credentials file: [cyan]{Markup.Escape(envConfigPath)}[/]");
        console.WriteLine();

        var file = File.Exists(envConfigPath)
            ? JsonNode.Parse(await File.ReadAllTextAsync(envConfigPath)) as JsonObject ?? new JsonObject()
            : new JsonObject();

        foreach (var (key, label, secret) in Keys)
        {
            var current = file[key]?.ToString();
            var hasCurrent = !string.IsNullOrEmpty(current);
            var prompt = new TextPrompt<string>($"[yellow]?[/] {Markup.Escape(label)} [grey]({key})[/]" +
                (secret && hasCurrent ? " [grey](blank keeps the current value)[/]:" : ":")).AllowEmpty();
            // Secrets get no default, so the stored value is never echoed; a blank answer skips
            // the assignment below and keeps it.
            if (secret) prompt.Secret();
            else if (hasCurrent) prompt.DefaultValue(current!);

            var answer = console.Prompt(prompt).Trim();
            // A blank answer never clears a key; for a plain key with a default, Enter returns
            // that default, which writes back the same value.
            if (answer.Length > 0) file[key] = answer;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(envConfigPath))!);
        await File.WriteAllTextAsync(envConfigPath, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        console.MarkupLine($"[green]Saved[/] -> [cyan]{Markup.Escape(Path.GetFullPath(envConfigPath))}[/]");

        // Reloading through TeaConfigLoader makes the report match what the other commands load.
        var env = await TeaConfigLoader.LoadAsync(envConfigPath);
        console.MarkupLine(TeaConfigLoader.HasMinimumCredentials(env)
            ? "[green]OK[/] minimum credentials (JIRA_EMAIL, BB_PASS) are present. Run [cyan]tea-deploy --check[/] next."
            : "[yellow]Still missing required credentials (JIRA_EMAIL, BB_PASS).[/]");
        return 0;
    }
}
