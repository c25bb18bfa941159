/*
 * Models release/state.yaml, which records a deployed value and a ticket key for each environment
 * (test, prod and training). Each property is nullable, so an environment with nothing recorded
 * stays null.
 */
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Tea.Deploy.Cli;

// ─────────────────────────────────────────────────────────────────
//  release/state.yaml (release state)
//  Keys are env-based: test, prod, training
// ─────────────────────────────────────────────────────────────────
internal sealed class ReleaseState
{
    public string? Test     { get; set; }
    public string? Prod     { get; set; }
    public string? Training { get; set; }

    /// <summary>
    /// ApplyNamingConventions = false keeps the hyphenated alias exactly as written, whatever
    /// naming convention the serializer uses.
    /// </summary>
    [YamlMember(Alias = "test-ticket", ApplyNamingConventions = false)]
    public string? TestTicket { get; set; }

    [YamlMember(Alias = "prod-ticket", ApplyNamingConventions = false)]
    public string? ProdTicket { get; set; }

    [YamlMember(Alias = "training-ticket", ApplyNamingConventions = false)]
    public string? TrainingTicket { get; set; }
}
