using System.Globalization;
using System.Text.RegularExpressions;

namespace Tea.Deploy.Cli;

/// <summary>Parses Rel_X.Y.Z.N tags and works out the suggested, hotfix and minor tags.</summary>
internal static class TagMath
{
    private static readonly Regex TagPattern = new(@"^Rel_(\d+)\.(\d+)\.(\d+)\.(\d+)$", RegexOptions.CultureInvariant);

    /// <summary>Exactly Rel_X.Y.Z.N with four whole numbers, else null.</summary>
    public static ReleaseTag? Parse(string? raw)
    {
        var m = TagPattern.Match(raw?.Trim() ?? "");
        if (!m.Success) return null;

        var parts = new int[4];
        for (var i = 0; i < 4; i++)
        {
            if (!int.TryParse(m.Groups[i + 1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out parts[i])) return null;
        }

        return new ReleaseTag(m.Value, parts[0], parts[1], parts[2], parts[3]);
    }

    /// <summary>
    /// Test gets the latest tag; prod and training get the tag now on test (null when unknown).
    /// The hotfix and minor bumps are always taken from the latest tag.
    /// </summary>
    public static (ReleaseTag? Suggested, ReleaseTag Hotfix, ReleaseTag Minor) Suggest(string env, ReleaseTag latest, ReleaseState state)
    {
        var suggested = env == "test" ? latest : Parse(state.Test);
        var hotfix = Make(latest.Major, latest.Minor, latest.Patch, latest.Hotfix + 1);
        var minor = Make(latest.Major, latest.Minor + 1, 0, 0);
        return (suggested, hotfix, minor);
    }

    private static ReleaseTag Make(int major, int minor, int patch, int hotfix)
        => new($"Rel_{major}.{minor}.{patch}.{hotfix}", major, minor, patch, hotfix);
}

/// <summary>Orders release tags by major.minor.patch.hotfix.</summary>
internal sealed class ReleaseTagComparer : IComparer<ReleaseTag>
{
    public static readonly ReleaseTagComparer Instance = new();

    public int Compare(ReleaseTag? x, ReleaseTag? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;
        return x.CompareVersion(y);
    }
}
