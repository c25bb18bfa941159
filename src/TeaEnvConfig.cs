/*
 * Holds the endpoints and credentials for Jenkins, Jira, Confluence, Bitbucket and the TEA login,
 * with init-only properties that are set once when the object is created.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Tea.Deploy.Cli;

// ─────────────────────────────────────────────────────────────────
//  tea.env.json (env + auth)
// ─────────────────────────────────────────────────────────────────
internal sealed class TeaEnvConfig
{
    /// <summary>
    /// A property with no initializer (this one and the two Confluence ones) stays null when it is
    /// never set, while the others default to an empty string.
    /// </summary>
    public string JENKINS_TOKEN { get; init; }
    public string JIRA_BASE_URL { get; init; } = "";
    public string JIRA_EMAIL    { get; init; } = "";
    public string JIRA_API_TOKEN{ get; init; } = "";
    public string CONFLUENCE_OAUTH_CLIENT_ID { get; init; }
    public string CONFLUENCE_OAUTH_SECRET    { get; init; }
    public string BB_PASS { get; init; } = "";
    public string TEA_UID { get; init; } = "";
    public string TEA_PWD { get; init; } = "";
}
