using System.Security.Cryptography;

namespace PellaDex.Data.Install;

/// <summary>
/// The installed game's folder, as <see cref="Resolve"/> tells it apart from where it would install.
/// </summary>
public static class GameInstall {
    public const string FolderName = "Pax Imperia - Eminent Domain";
    public const string Executable = "Pax Imperia.exe";

    /// <summary>
    /// The installed game's folder: <paramref name="path"/> itself when it already is one, otherwise the one the
    /// installer would create inside it; null when neither holds.
    /// </summary>
    public static string Resolve(string path) {
        // Either the game folder or its parent is accepted; the executable is the only marker
        // checked.
        if (File.Exists(Path.Combine(path, Executable)))
            return Path.GetFullPath(path);
        string folder = Path.Combine(path, FolderName);
        return File.Exists(Path.Combine(folder, Executable)) ? Path.GetFullPath(folder) : null;
    }

    /// <summary>
    /// Checks <paramref name="gameFolder"/> against the release's contents list.
    /// </summary>
    public static VerifyResult Verify(string gameFolder) {
        return Verify(gameFolder, KnownFiles.All);
    }

    /// <summary>
    /// <see cref="Verify(string)"/> against an explicit file list, so the classifying logic is testable without
    /// hashing the real files.
    /// </summary>
    internal static VerifyResult Verify(string gameFolder, IReadOnlyList<KnownFile> known) {
        var missing = new List<string>();
        var corrupt = new List<string>();

        foreach (KnownFile file in known) {
            string path = Path.Combine(gameFolder, file.Path);
            var info = new FileInfo(path);
            if (!info.Exists)
                missing.Add(file.Path);
            else if (info.Length != file.Size || Sha256Hex(path) != file.Sha256)
                corrupt.Add(file.Path);
        }
        // Both lists empty means every listed file matched. Files not on the list are never
        // reported.
        return new VerifyResult(gameFolder, missing, corrupt);
    }

    private static string Sha256Hex(string path) {
        using FileStream stream = File.OpenRead(path);
        // Lowercase hex, so KnownFile.Sha256 must be lowercase too to match.
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
