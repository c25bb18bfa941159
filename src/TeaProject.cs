/*
 * Models apps.yaml overrides as per-app settings keyed by string, where a null property means that
 * setting is not overridden.
 */
namespace Tea.Deploy.Cli;

// ─────────────────────────────────────────────────────────────────
//  apps.yaml override schema
// ─────────────────────────────────────────────────────────────────
internal sealed class AppOverride
{
    public string? Jira            { get; set; }
    public string? ContactPhone    { get; set; }
    public string? BusinessContact { get; set; }
    public string? JenkinsJob      { get; set; }
}

internal sealed class AppsConfig
{
    /// <summary>
    /// Starts empty, so lookups work even if the deserializer never sets it.
    /// </summary>
    public Dictionary<string, AppOverride> Overrides { get; set; } = new();
}
