namespace PellaDex.Data;

/// <summary>
/// The folders a run reads its data from: the mods' data folders first, in the order given (the
/// last-loaded mod first, so it wins), and the imported base data folder last. A file is taken from
/// the first root that holds it.
/// </summary>
public sealed class DataFiles
{
    public DataFiles(string baseFolder, IEnumerable<string>? modFolders = null)
    {
        BaseFolder = baseFolder;
        Roots = [.. modFolders ?? [], baseFolder];
    }

    /// <summary>The imported data folder, the last root.</summary>
    public string BaseFolder { get; }

    /// <summary>Every root, the one that wins first.</summary>
    public IReadOnlyList<string> Roots { get; }

    /// <summary>The file at <paramref name="parts"/> under the first root holding it; under the base
    /// folder when none does, so a missing file is reported where it was expected.</summary>
    public string Path(params string[] parts)
    {
        int root = RootIndex(parts);
        return Under(Roots[root < 0 ? Roots.Count - 1 : root], parts);
    }

    /// <summary>The position in <see cref="Roots"/> of the first root holding the file, or -1.</summary>
    public int RootIndex(params string[] parts)
    {
        for (int i = 0; i < Roots.Count; i++)
        {
            if (File.Exists(Under(Roots[i], parts)))
                return i;
        }
        return -1;
    }

    /// <summary>Every file under the folder at <paramref name="parts"/> in any root, by its path
    /// relative to that folder (forward-slashed), each from the first root holding it.</summary>
    public IReadOnlyDictionary<string, string> FilesUnder(params string[] parts)
    {
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string root in Roots)
        {
            string folder = Under(root, parts);
            if (!Directory.Exists(folder))
                continue;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                files.TryAdd(System.IO.Path.GetRelativePath(folder, file).Replace('\\', '/'), file);
        }
        return files;
    }

    private static string Under(string root, string[] parts) => System.IO.Path.Combine([root, .. parts]);
}
