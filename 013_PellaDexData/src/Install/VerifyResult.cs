namespace PellaDex.Data.Install;

/// <summary>
/// The outcome of <c>GameInstall.Verify</c>: the files missing from a folder checked against GOG's own verification list, and the ones whose contents differ.
/// </summary>
public sealed record VerifyResult(string Folder, IReadOnlyList<string> Missing, IReadOnlyList<string> Different)
{
    /// <summary>True when the folder holds exactly the supported GOG build.</summary>
    public bool IsGogBuild => Missing.Count == 0 && Different.Count == 0;

    /// <summary>A sentence or two for displaying.</summary>
    public string Describe()
    {
        if (IsGogBuild) return $"Found the GOG build of Pax Imperia: Eminent Domain in {Folder}";

        var lines = new List<string> { $"{Folder} is not the GOG build of Pax Imperia: Eminent Domain (2.0.0.12). Only that build is supported." };
        // Capped at ten per kind so that a wholly different folder still gives a short message.
        lines.AddRange(Missing.Take(10).Select(p => $"  missing: {p}"));
        lines.AddRange(Different.Take(10).Select(p => $"  different: {p}"));

        // Only the first ten of each list are printed. For example, 15 missing and 3 different
        // list 10 + 3 = 13 files and end with "and 5 more".
        int listed = Math.Min(Missing.Count, 10) + Math.Min(Different.Count, 10);
        int more = Missing.Count + Different.Count - listed;
        if (more > 0) lines.Add($"  and {more} more");
        return string.Join(Environment.NewLine, lines);
    }
}
