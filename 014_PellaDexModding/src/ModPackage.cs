using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace PellaDex.Modding;

/// <summary>
/// What a save carries instead of a mod's code: the mod folder as a zip the save was taken under,
/// and the hash that zip is checked against when it is extracted.
/// </summary>
public static class ModPackage
{
    /// <summary>A package is refused beyond this size, and extraction stops once the entries it
    /// writes add up past it.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>
    /// Every entry gets this fixed time, so the zip bytes do not depend on when the files were last
    /// written.
    /// </summary>
    static readonly DateTimeOffset _fixedTime = new(2000, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>A SHA-256 over every file's relative path and content, taken in sorted order.</summary>
    public static string HashOf(string folder)
    {
        using IncrementalHash h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach ((string relative, string full) in Files(folder))
        {
            byte[] path = Encoding.UTF8.GetBytes(relative);
            // Length prefixes keep boundaries unambiguous: path "a" with content "bc" must not
            // hash like path "ab" with content "c".
            h.AppendData(BitConverter.GetBytes(path.Length));
            h.AppendData(path);
            byte[] content = File.ReadAllBytes(full);
            h.AppendData(BitConverter.GetBytes((long)content.Length));
            h.AppendData(content);
        }
        // The result is lowercase hex, and Unpack compares it ordinally, so an expected hash in
        // uppercase never matches.
        return Convert.ToHexStringLower(h.GetHashAndReset());
    }
    /// <summary>The mod folder as a deterministic zip: entries sorted, timestamps fixed, so one
    /// version of a mod packs to the same bytes wherever and whenever it runs.</summary>
    public static byte[] Pack(string folder)
    {
        using MemoryStream memory = new();
        using (ZipArchive zip = new(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach ((string relative, string full) in Files(folder))
            {
                ZipArchiveEntry entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
                entry.LastWriteTime = _fixedTime;
                using Stream source = entry.Open(), file = File.OpenRead(full);
                file.CopyTo(source);
            }
        return memory.ToArray();
    }

    /// <summary>
    /// Extract a package into a fresh folder and check what came out against the hash it was
    /// announced under. Returns false — and removes whatever it wrote — on anything that does not
    /// match: a mismatch, an entry reaching outside the folder, a package past <see cref="MaxBytes"/>,
    /// or a destination already in use (the folder embodies one hash, so one extraction finds it empty).
    /// </summary>
    public static bool Unpack(byte[] package, string folder, string expectedHash)
    {
        // This is checked before anything is created, so refusing here never deletes an existing
        // folder.
        if (package.Length > MaxBytes || Directory.Exists(folder))
            return false;
        // The trailing separator stops a sibling such as "mods/abc2" from passing the prefix test
        // for "mods/abc".
        string root = Path.GetFullPath(folder) + Path.DirectorySeparatorChar;
        try
        {
            Directory.CreateDirectory(folder);
            using ZipArchive zip = new(new MemoryStream(package), ZipArchiveMode.Read);
            long written = 0;
            foreach (ZipArchiveEntry entry in zip.Entries)
                if (!entry.FullName.EndsWith('/'))
                {
                    string destination = Path.GetFullPath(Path.Combine(folder, entry.FullName));
                    // The declared uncompressed length is added before the entry is written, so
                    // the limit stops extraction before the write that would pass it.
                    written += entry.Length;
                    if (!destination.StartsWith(root, StringComparison.Ordinal) || written > MaxBytes)
                        throw new InvalidDataException(entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? folder);
                    // A second entry with the same name throws IOException here, which is caught
                    // and cleaned up.
                    entry.ExtractToFile(destination);
                }
            // The hash is taken from the files on disk, so the check covers exactly what was
            // extracted. A mod is announced by its key, whose hash is the full one's first digits.
            if (HashOf(folder).StartsWith(expectedHash, StringComparison.Ordinal))
                return true;
        }
        catch (Exception e) when (e is InvalidDataException or IOException or UnauthorizedAccessException)
        {
        }
        // This is reached on a hash mismatch or on one of the three caught exception types.
        Directory.Delete(folder, recursive: true);
        return false;
    }

    /// <summary>
    /// Ordinal order over '/'-separated paths lets Pack and HashOf walk files in the same order on
    /// every platform.
    /// </summary>
    static IEnumerable<(string Relative, string Full)> Files(string folder) =>
        Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(p => (Relative: Path.GetRelativePath(folder, p).Replace('\\', '/'), Full: p))
            .OrderBy(f => f.Relative, StringComparer.Ordinal);

}
