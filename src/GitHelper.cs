using System.Diagnostics;

namespace Tea.Deploy.Cli;

/// <summary>Local git helpers — read-only, never touches the working tree.</summary>
internal static class GitHelper
{
    /// <summary>
    /// Best-effort: runs `git remote get-url origin` in the current directory and
    /// returns the repo slug (the trailing path segment after the last '/', '\\' or ':',
    /// with any trailing ".git" stripped). Returns null if not in a git repo, no
    /// "origin" remote exists, or `git` isn't on PATH.
    /// </summary>
    public static async Task<string?> TryGetSlugAsync()
    {
        try
        {
            // Standard error is redirected even though it is never read, which keeps git's error
            // text out of the console. UseShellExecute must be false for the redirects to be
            // allowed.
            var psi = new ProcessStartInfo("git", "remote get-url origin")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc is null) return null;

            // Standard output is read to the end before waiting for exit, so a full output pipe
            // cannot block the process.
            var output = await proc.StandardOutput.ReadToEndAsync();
            await proc.WaitForExitAsync();
            // A non-zero exit, such as no origin remote or no repository, gives null rather than
            // parsing error output.
            if (proc.ExitCode != 0) return null;

            return ParseSlug(output.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Extracts the repo slug from a git remote URL. Handles HTTPS
    /// ("https://host/path/slug.git") and SSH ("git@host:path/slug.git").
    /// </summary>
    internal static string? ParseSlug(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        // Splitting on ':' as well as the slashes covers SSH forms. For example,
        // "git@host:team/app.git" gives "app.git", which then becomes "app".
        var lastSegment = url.Split(new[] { '/', '\\', ':' }).LastOrDefault()?.Trim();
        if (string.IsNullOrWhiteSpace(lastSegment)) return null;

        // The match is case-insensitive, so ".GIT" is removed too. The slice drops exactly four
        // characters.
        if (lastSegment.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            lastSegment = lastSegment[..^4];

        // A URL ending in a separator, or a bare ".git", gives null here rather than an empty
        // slug.
        return string.IsNullOrWhiteSpace(lastSegment) ? null : lastSegment;
    }
}
