using System.Globalization;

namespace PellaDex.Host.Update;

/// <summary>A release's version, major.minor.patch with an optional pre-release tag after a dash;
/// a tagged version comes before the same version untagged.</summary>
internal sealed record ReleaseVersion(int Major, int Minor, int Patch, string Tag = "") : IComparable<ReleaseVersion>
{
    /// <summary>Reads "1.2.3", "v1.2" or "1.2.3-beta.1"; null for anything else.</summary>
    public static ReleaseVersion? Parse(string? text)
    {
        if (text is null)
            return null;
        var core = text.Trim().TrimStart('v', 'V');
        int dash = core.IndexOf('-');
        string tag = dash < 0 ? "" : core[(dash + 1)..];
        var parts = (dash < 0 ? core : core[..dash]).Split('.');
        var numbers = new int[3];
        if (parts.Length is < 1 or > 3)
            return null;
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                return null;
        return new ReleaseVersion(numbers[0], numbers[1], numbers[2], tag);
    }

    public int CompareTo(ReleaseVersion? other)
    {
        if (other is null)
            return 1;
        int order = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (order != 0)
            return order;
        // An untagged release is newer than its own pre-releases.
        if (Tag.Length == 0 || other.Tag.Length == 0)
            return (Tag.Length == 0).CompareTo(other.Tag.Length == 0);
        // Tags compare part by part, numbers as numbers, so beta.10 comes after beta.2.
        string[] mine = Tag.Split('.'), theirs = other.Tag.Split('.');
        for (int i = 0; i < Math.Min(mine.Length, theirs.Length); i++)
        {
            int part = int.TryParse(mine[i], out int a) && int.TryParse(theirs[i], out int b)
                ? a.CompareTo(b) : string.CompareOrdinal(mine[i], theirs[i]);
            if (part != 0)
                return part;
        }
        return mine.Length.CompareTo(theirs.Length);
    }

    public static bool operator >(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) > 0;
    public static bool operator <(ReleaseVersion a, ReleaseVersion b) => a.CompareTo(b) < 0;

    public override string ToString() => Tag.Length == 0 ? $"{Major}.{Minor}.{Patch}" : $"{Major}.{Minor}.{Patch}-{Tag}";
}
