namespace Tea.Deploy.Cli;

/// <summary>
/// Builds Atlassian Document Format nodes as plain objects that System.Text.Json writes in the
/// shape Jira expects, e.g. {"type":"doc","version":1,"content":[...]}.
/// </summary>
internal static class AdfBuilder
{
    public static object Doc(params object[] content) => new { type = "doc", version = 1, content };

    public static object Heading(int level, string text)
        => new { type = "heading", attrs = new { level }, content = new[] { Text(text) } };

    public static object Paragraph(params object[] content) => new { type = "paragraph", content };

    public static object Text(string text) => new { type = "text", text };

    public static object BulletList(params object[] items) => new { type = "bulletList", content = items };

    public static object ListItem(string text) => new { type = "listItem", content = new[] { Paragraph(Text(text)) } };
}
