namespace Tea.Deploy.Cli;

/// <summary>
/// Null means no tag is deployed to that environment.
/// </summary>
internal sealed record JiraDeployedTags(
    string? Test,
    string? Prod,
    string? Training);

/// <summary>
/// Created Jira ticket information returned by <c>POST /rest/api/3/issue</c>.
/// </summary>
internal sealed record JiraCreatedTicket(
    string Key,
    string Self);

/// <summary>
/// Payload for <c>POST /rest/api/3/issue</c>.
/// </summary>
internal sealed record JiraIssueRequest(
    string    ProjectKey,
    string    IssueTypeId,
    string    Summary,
    object    Description,
    string?   AssigneeAccountId,
    Dictionary<string, object> CustomFields);
