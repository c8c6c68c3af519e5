using System.IO.Compression;
using System.Security.Cryptography;

namespace PellaDex.Host.Update;

/// <summary>
/// Puts a release in: downloads its bundle (a zip of the whole folder) into the install folder's
/// .update, checks its size and SHA-256, unpacks it there, and swaps it for the files in use, whose
/// old copies wait in .update/old.
/// </summary>
internal static class UpdateInstaller
{
    public const string WorkFolder = ".update";

    public static async Task<string> DownloadAsync(HttpClient http, ReleaseInfo release, string folder, DownloadProgress progress, CancellationToken cancel)
    {
        // What an earlier update left (the old copies of its files) would be in Swap's way.
        CleanUp(folder);
        var work = Directory.CreateDirectory(Path.Combine(folder, WorkFolder)).FullName;
        var path = Path.Combine(work, "bundle.zip");
        using var response = await http.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await using (var body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var file = File.Create(path))
        {
            var buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
            {
                // A download longer than the release says is refused before it is all read.
                if ((done += read) > release.Size)
                    throw new InvalidDataException(Strings.UpdateBadDownload);
                hash.AppendData(buffer, 0, read);
                await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                progress.Report(done, release.Size);
            }
            if (done != release.Size)
                throw new InvalidDataException(Strings.UpdateBadDownload);
        }
        if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(Strings.UpdateBadDownload);
        return path;
    }

    /// <summary>The bundle unpacked beside it; it must hold the game's executable.</summary>
    public static string Unpack(string downloaded)
    {
        var target = Path.Combine(Path.GetDirectoryName(downloaded)!, "new");
        if (Directory.Exists(target))
            Directory.Delete(target, true);
        try
        {
            ZipFile.ExtractToDirectory(downloaded, target);
        }
        catch (InvalidDataException)
        {
            throw new InvalidDataException(Strings.UpdateBadBundle);
        }
        if (!File.Exists(InstallFolder.Program(target)))
            throw new InvalidDataException(Strings.UpdateBadBundle);
        return target;
    }

    /// <summary>Moves each unpacked entry into the folder, the one it replaces into .update/old;
    /// a move that fails puts back what had already gone.</summary>
    public static void Swap(string folder, string unpacked)
    {
        var old = Directory.CreateDirectory(Path.Combine(folder, WorkFolder, "old")).FullName;
        var moved = new List<string>();
        try
        {
            foreach (var entry in Directory.EnumerateFileSystemEntries(unpacked).ToList())
            {
                var name = Path.GetFileName(entry);
                var live = Path.Combine(folder, name);
                if (File.Exists(live) || Directory.Exists(live))
                {
                    Move(live, Path.Combine(old, name));
                    moved.Add(name);
                }
                Move(entry, live);
            }
        }
        catch
        {
            foreach (var name in moved)
            {
                var live = Path.Combine(folder, name);
                if (File.Exists(live) || Directory.Exists(live))
                    Move(live, Path.Combine(unpacked, name));
                Move(Path.Combine(old, name), live);
            }
            throw;
        }
    }

    /// <summary>Removes what a failed or cancelled update left.</summary>
    public static void CleanUp(string folder)
    {
        var work = Path.Combine(folder, WorkFolder);
        if (Directory.Exists(work))
            Directory.Delete(work, true);
    }

    static void Move(string from, string to)
    {
        if (Directory.Exists(from))
            Directory.Move(from, to);
        else
            File.Move(from, to, overwrite: true);
    }
}
