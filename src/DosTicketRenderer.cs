namespace Tea.Deploy.Cli;

/// <summary>
/// Renders the DOS (DevOps Services) Deploy Instructions ticket — produces
/// both a markdown body (console output) and an ADF JSON doc
/// (POST to Jira). The two share the same section structure but render into
/// different surfaces.
/// </summary>
internal static class DosTicketRenderer
{
    /// <summary>Inputs the renderer needs. Pure data — no I/O.</summary>
    internal sealed record TicketInputs(
        string AppSlug,
        string Environment,            // "test" | "prod" | "training"
        ReleaseTag ReleaseTag,         // version being deployed
        string? CurrentTestTag,        // what's on Test right now (or null if unknown)
        string? CurrentProdTag,        // what's on Prod right now (or null if unknown)
        string? CurrentTrainingTag,    // what's on Training right now (or null if unknown)
        DateTime DeploymentDate,       // proposed deploy date
        string? DatabaseInstructions,  // null if none
        string? DevOpsInstructions,    // null if none
        string ContactPhone,
        string BusinessContact,
        IReadOnlyList<string> RelatedJiraTickets);  // e.g. ["SFD-123"]

    /// <summary>Render the ticket as markdown for console output.</summary>
    public static string Render(TicketInputs i)
    {
        // Throws ArgumentException for any environment other than "test", "prod" or "training", so
        // an unmapped value fails before any markdown is built.
        var (issueType, _, envValue) = MapEnv(i.Environment);

        var sb = new System.Text.StringBuilder();
        // Keep this heading in step with the summary built in BuildJiraRequest; both are made from
        // the same slug, upper-cased environment and tag name.
        sb.AppendLine($"# [{i.AppSlug}] {i.Environment.ToUpperInvariant()} deploy of {i.ReleaseTag.Name}");
        sb.AppendLine();
        sb.AppendLine($"**Issue Type:** {issueType}");
        sb.AppendLine("**Project:** DOS (DevOps Services)");
        sb.AppendLine();

        sb.AppendLine("## Bitbucket");
        sb.AppendLine("- **Project:** teaapplications");
        sb.AppendLine($"- **Repository:** {i.AppSlug}");
        sb.AppendLine($"- **Release Tag:** {i.ReleaseTag.Name}");
        // Null tags print "(unknown)" and never an empty value. Only test and prod tags are shown;
        // CurrentTrainingTag appears in neither rendering.
        sb.AppendLine($"- **Test Tag:** {i.CurrentTestTag ?? "(unknown)"}");
        sb.AppendLine($"- **Production Tag:** {i.CurrentProdTag ?? "(unknown)"}");
        sb.AppendLine();

        sb.AppendLine("## Deployment");
        sb.AppendLine($"- **Type:** {envValue}");
        // The date part comes from DeploymentDate, while the time is always the fixed text "18:00
        // CT", whatever time the DateTime carries. For example, 2025-03-04 09:30 renders as
        // "2025-03-04 18:00 CT".
        sb.AppendLine($"- **Timed:** {i.DeploymentDate:yyyy-MM-dd} 18:00 CT");
        sb.AppendLine("- **Emergency:** none");
        sb.AppendLine();

        sb.AppendLine("## Database Deploy Instructions");
        // A null value prints the italic placeholder. An empty string is not null, so it prints a
        // blank line instead.
        sb.AppendLine(i.DatabaseInstructions ?? "_(no deltas — populate from Jenkins workspace, or leave blank if N/A)_");
        sb.AppendLine();

        sb.AppendLine("## DevOps Deploy Instructions");
        sb.AppendLine(i.DevOpsInstructions
            ?? "_(copy from prior DOS ticket — see Instructions Source Issue field)_");
        sb.AppendLine();

        sb.AppendLine("## Contact");
        sb.AppendLine($"- **Phone:** {i.ContactPhone}");
        sb.AppendLine($"- **Business Contact:** {i.BusinessContact}");

        // The section is left out entirely when the list is empty, so the output then ends right
        // after the contact lines.
        if (i.RelatedJiraTickets.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("## Related Jira Tickets");
            foreach (var key in i.RelatedJiraTickets)
                sb.AppendLine($"- {key}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Build the JiraIssueRequest for POST to /rest/api/3/issue: project,
    /// issue type id, summary (plain text), description (ADF) and custom fields.
    /// </summary>
    public static JiraIssueRequest BuildJiraRequest(TicketInputs i, string? accountId)
    {
        // The middle tuple element is the issue type id that is sent to Jira. The display name is
        // used only by the markdown render.
        var (_, issueTypeId, envValue) = MapEnv(i.Environment);
        var summary = $"[{i.AppSlug}] {i.Environment.ToUpperInvariant()} deploy of {i.ReleaseTag.Name}";

        var content = new List<object>
        {
            AdfBuilder.Heading(2, "Bitbucket"),
            AdfBuilder.BulletList(
                AdfBuilder.ListItem("Project: teaapplications"),
                AdfBuilder.ListItem($"Repository: {i.AppSlug}"),
                AdfBuilder.ListItem($"Release Tag: {i.ReleaseTag.Name}"),
                AdfBuilder.ListItem($"Test Tag: {i.CurrentTestTag ?? "(unknown)"}"),
                AdfBuilder.ListItem($"Production Tag: {i.CurrentProdTag ?? "(unknown)"}")),

            AdfBuilder.Heading(2, "Deployment"),
            AdfBuilder.BulletList(
                AdfBuilder.ListItem($"Type: {envValue}"),
                AdfBuilder.ListItem($"Timed: {i.DeploymentDate:yyyy-MM-dd} 18:00 CT"),
                AdfBuilder.ListItem("Emergency: none")),

            AdfBuilder.Heading(2, "Database Deploy Instructions"),
            AdfBuilder.Paragraph(AdfBuilder.Text(i.DatabaseInstructions
                ?? "(no deltas — populate from Jenkins workspace, or leave blank if N/A)")),

            AdfBuilder.Heading(2, "DevOps Deploy Instructions"),
            AdfBuilder.Paragraph(AdfBuilder.Text(i.DevOpsInstructions
                ?? "(copy from prior DOS ticket — see Instructions Source Issue field)")),

            AdfBuilder.Heading(2, "Contact"),
            AdfBuilder.BulletList(
                AdfBuilder.ListItem($"Phone: {i.ContactPhone}"),
                AdfBuilder.ListItem($"Business Contact: {i.BusinessContact}")),
        };

        // This mirrors the markdown rule: no heading and no empty bullet list when there are no
        // related tickets.
        if (i.RelatedJiraTickets.Count > 0)
        {
            content.Add(AdfBuilder.Heading(2, "Related Jira Tickets"));
            content.Add(AdfBuilder.BulletList(
                i.RelatedJiraTickets.Select(t => AdfBuilder.ListItem(t)).ToArray()));
        }

        // The app slug and release tag fields are always sent.
        var customFields = new Dictionary<string, object>
        {
            ["customfield_11067"] = i.AppSlug,
            ["customfield_11220"] = i.ReleaseTag.Name,
        };
        // The tag currently in production, when known.
        if (i.CurrentProdTag is not null)
            customFields["customfield_11222"] = i.CurrentProdTag;

        // The description is a single ADF doc whose section order matches Render, so the console
        // preview and the posted ticket read the same.
        return new JiraIssueRequest(
            ProjectKey: "DOS",
            IssueTypeId: issueTypeId,
            Summary: summary,
            Description: AdfBuilder.Doc(content.ToArray()),
            AssigneeAccountId: accountId,
            CustomFields: customFields);
    }

    /// <summary>
    /// Environment matching is exact and case-sensitive, so "Test" or "PROD" throw
    /// ArgumentException. The switch is the single place that ties each environment to an issue
    /// type, an id and a deployment-type label.
    /// </summary>
    internal static (string issueType, string issueTypeId, string envValue) MapEnv(string env) => env switch
    {
        "test"     => ("SCM Test Deployment",     "10158", "Database and DevOps"),
        "prod"     => ("SCM Production Deployment", "10159", "Database and Atos"),
        "training" => ("SCM Training Deployment", "10290", "Database and DevOps"),
        _ => throw new ArgumentException($"Unknown environment: {env}", nameof(env)),
    };
}
