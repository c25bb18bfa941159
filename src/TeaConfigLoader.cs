using System.Text.Json;

namespace Tea.Deploy.Cli;

/// <summary>
/// Loads tea.env.json. Each key comes from the first source that has it: this process's
/// environment, the JSON file (exact upper-case keys), then the user's and the machine's
/// persistent environment (Windows only; elsewhere .NET returns null for those).
/// </summary>
internal static class TeaConfigLoader
{
    public static async Task<TeaEnvConfig> LoadAsync(string path)
        => (await LoadWithSourcesAsync(path)).Config;

    /// <summary>Also reports where each key came from, for --check.</summary>
    public static async Task<(TeaEnvConfig Config, Dictionary<string, ConfigSource> Sources)> LoadWithSourcesAsync(string path)
    {
        var file = await ReadFileAsync(path);
        var config = new TeaEnvConfig();
        var sources = new Dictionary<string, ConfigSource>();

        foreach (var prop in typeof(TeaEnvConfig).GetProperties())
        {
            var key = prop.Name;
            var (value, source) = Environment.GetEnvironmentVariable(key) is { Length: > 0 } session ? (session, ConfigSource.SessionEnv)
                : file.TryGetValue(key, out var fromFile) && !string.IsNullOrEmpty(fromFile) ? (fromFile, ConfigSource.ConfigFile)
                : Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.User) is { Length: > 0 } user ? (user, ConfigSource.UserEnv)
                : Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine) is { Length: > 0 } machine ? (machine, ConfigSource.MachineEnv)
                : (null, ConfigSource.NotSet);

            sources[key] = source;
            // The properties are init-only; reflection sets them once here, and unset keys keep
            // their declared defaults.
            if (value is not null) prop.SetValue(config, value);
        }

        return (config, sources);
    }

    /// <summary>Both JIRA_EMAIL and BB_PASS are needed to reach Bitbucket at all.</summary>
    public static bool HasMinimumCredentials(TeaEnvConfig env)
        => !string.IsNullOrWhiteSpace(env.JIRA_EMAIL) && !string.IsNullOrWhiteSpace(env.BB_PASS);

    /// <summary>The file's string values by key; a missing file gives none.</summary>
    internal static async Task<Dictionary<string, string?>> ReadFileAsync(string path)
    {
        if (!File.Exists(path)) return new();

        await using var stream = File.OpenRead(path);
        using var doc = await JsonDocument.ParseAsync(stream);
        return doc.RootElement.EnumerateObject()
            .ToDictionary(p => p.Name, p => p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText());
    }
}
