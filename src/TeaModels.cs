/*
 * Defines immutable records for a Bitbucket repository and a release tag, whose numeric version
 * parts let tags be ordered regardless of their names.
 */
namespace Tea.Deploy.Cli;

internal sealed record BitbucketRepo(
    string  Slug,
    string  Name,
    DateTime? UpdatedOn,
    string  MainBranch);

internal sealed record ReleaseTag(
    string    Name,
    int       Major,
    int       Minor,
    int       Patch,
    int       Hotfix,
    string?   CommitHash = null,
    DateTime? Date       = null,
    string?   Message    = null)
{
    /// <summary>Compare by major.minor.patch.hotfix only.</summary>
    public int CompareVersion(ReleaseTag other)
    {
        var c = Major.CompareTo(other.Major); if (c != 0) return c;
        c = Minor.CompareTo(other.Minor);     if (c != 0) return c;
        c = Patch.CompareTo(other.Patch);     if (c != 0) return c;
        return    Hotfix.CompareTo(other.Hotfix);
    }

    /// <summary>
    /// Prints only the tag name instead of the default record listing of every member.
    /// </summary>
    public override string ToString() => Name;
}
