using Spectre.Console;

namespace Tea.Deploy.Cli;

/// <summary>Reads and writes apps.yaml, the deployer's per-app overrides next to tea.env.json.</summary>
internal static class AppsConfigFile
{
    public static string DefaultPath(string envConfigPath)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(envConfigPath)) ?? ".", "apps.yaml");

    public static async Task<AppsConfig> ReadAsync(string path)
    {
        if (!File.Exists(path)) return new AppsConfig();

        var config = StateFile.Deserializer.Deserialize<AppsConfig?>(await File.ReadAllTextAsync(path)) ?? new AppsConfig();
        config.Overrides ??= new();
        return config;
    }

    public static Task WriteAsync(string path, AppsConfig config) => StateFile.WriteYamlAsync(path, config);

    /// <summary>
    /// Asks for each blank Jira key, contact phone and business contact. The entry is added and
    /// the file written only when something was typed. Returns the instance held in
    /// config.Overrides when there is one, so later changes to it are persisted by WriteAsync.
    /// </summary>
    public static async Task<AppOverride> PromptForMissingAsync(IAnsiConsole console, AppsConfig config, string slug, string path)
    {
        var ov = config.Overrides.TryGetValue(slug, out var found) ? found : new AppOverride();
        var typed = false;

        string? Ask(string? current, string label)
        {
            if (!string.IsNullOrWhiteSpace(current)) return current;
            var answer = console.Prompt(new TextPrompt<string>($"[yellow]?[/] {label} for [cyan]{Markup.Escape(slug)}[/] [grey](blank to skip)[/]:").AllowEmpty());
            if (string.IsNullOrWhiteSpace(answer)) return current;
            typed = true;
            return answer.Trim();
        }

        ov.Jira = Ask(ov.Jira, "Jira project key");
        ov.ContactPhone = Ask(ov.ContactPhone, "Contact phone");
        ov.BusinessContact = Ask(ov.BusinessContact, "Business contact");

        if (typed)
        {
            config.Overrides[slug] = ov;
            await WriteAsync(path, config);
            console.MarkupLine($"[grey]Saved {Markup.Escape(slug)} to {Markup.Escape(path)}[/]");
        }

        return ov;
    }
}
