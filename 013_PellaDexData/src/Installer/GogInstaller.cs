using System.Buffers.Binary;
using System.Security.Cryptography;

using PellaDex.Data.Compression;

namespace PellaDex.Data.Installer;

/// <summary>
/// An offline installer for a game from GOG: setup.exe with the game's data on its end.
///
/// We do not run it. From its index we take the files it puts in the game's own folder,
/// and we take their bytes out of the data, doing what the installer does to them on the
/// way: unpacking them and undoing the preprocessing the squashing liked. Each file is
/// checked against its SHA-1.
/// </summary>
public sealed class GogInstaller
{
  // The folder the installer puts a file in, written the way the index keeps its paths.
  private const string AppFolder = @"{app}\";
  /// <summary>
  /// This also starts with AppFolder, so it has to be tested after AppFolder for its files to be
  /// left out.
  /// </summary>
  private const string SupportFolder = @"{app}\__support\";

  private readonly string _path;
  private readonly long _fileData;
  private readonly int _compression;
  private readonly IReadOnlyList<(string Destination, DataEntry Data)> _files;

  private GogInstaller(
    string path,
    long fileData,
    int compression,
    IReadOnlyList<(string, DataEntry)> files
  )
  {
    _path = path;
    _fileData = fileData;
    _compression = compression;
    _files = files;
  }

  /// <summary>
  /// The relative paths (forward-slashed) the installer puts down, one per file.
  /// </summary>
  public IEnumerable<string> Files => _files.Select(f => f.Destination);

  /// <summary>Bytes wanted if every file is put down.</summary>
  public long Size => _files.Sum(f => f.Data.Size);

  /// <summary>
  /// Opens the offline installer at <paramref name="path"/>.
  /// </summary>
  public static GogInstaller Open(string path)
  {
    // Other kinds fall through to reading the table, which still turns down a file it cannot read.
    switch (PellaDex.Data.Install.InstallerCheck.Identify(path))
    {
      case PellaDex.Data.Install.InstallerKind.GalaxyStub:
        throw new InvalidDataException(
          "That is GOG's small Galaxy installer, which holds none of the game: "
            + "download the offline backup installer from your GOG library."
        );
      case PellaDex.Data.Install.InstallerKind.Unknown:
        throw new InvalidDataException(
          "That is not GOG's offline installer for the game."
        );
    }

    using var file = File.OpenRead(path);
    var table =
      PellaDex.Data.Install.InstallerCheck.ReadTable(file)
      ?? throw new InvalidDataException(
        "That is not GOG's offline installer for the game."
      );
    var index = SetupIndex.Read(file, table.SetupData);
    // Stored plain, or squashed with lzma or lzma2: anything else, say so instead of
    // failing while reading it.
    if (index.Compression != 0 /* Stored */ &&
        index.Compression != 3 /* Lzma */ &&
        index.Compression != 4 /* Lzma2 */)
    {
      throw new InvalidDataException(
        $"The installer packs its files in a way this cannot read (method {index.Compression})."
      );
    }

    return new GogInstaller(path, table.FileData, index.Compression, Pick(index));
  }

  /// <summary>
  /// The files to put down: everything flagged that the installer puts in the game's own
  /// folder, bar its __support folder, once each. If two entries put the same file down,
  /// the later one wins, unless it has a Check and the earlier one has none. The files
  /// come in the order their paths first appear.
  /// </summary>
  private static List<(string, DataEntry)> Pick(SetupIndex index)
  {
    var chosen = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
    var order = new List<string>();

    foreach (var file in index.Files)
    {
      if (!file.IsUserFile)
        continue;
      // An entry pointing past the data list is dropped, so the lookup in the final list cannot go
      // out of range.
      if (file.Location >= index.Data.Count)
        continue;
      if (!file.Destination.StartsWith(AppFolder, StringComparison.OrdinalIgnoreCase))
        continue;
      if (file.Destination.StartsWith(SupportFolder, StringComparison.OrdinalIgnoreCase))
        continue;

      // For example "{app}\data\x.bin" becomes "data/x.bin".
      var relative = file.Destination[AppFolder.Length..].Replace('\\', '/');
      if (!Safe(relative))
      {
        throw new InvalidDataException(
          "The installer is damaged: download it again from your GOG library."
        );
      }

      // The first time a path is seen fixes its place in the order; later entries for it only
      // change which entry it holds.
      if (!chosen.TryGetValue(relative, out var seen))
      {
        order.Add(relative);
        chosen[relative] = file;
      }
      else if (file.Check.Length == 0 || seen.Check.Length != 0)
      {
        chosen[relative] = file;
      }
    }

    return
    [
      .. order.Select(p => (p, index.Data[(int)chosen[p].Location]))
    ];
  }

  /// <summary>Whether a path from the index cannot get out of the folder it is put in.</summary>
  private static bool Safe(string relative)
  {
    // A rooted path or a drive or stream colon would let Path.Combine land outside the folder.
    if (relative.Length == 0 || relative[0] == '/' || relative.Contains(':'))
      return false;
    return relative
      .Split('/')
      .All(part => part.Length > 0 && part != "." && part != "..");
  }

  /// <summary>Puts every file down under <paramref name="folder"/>.</summary>
  public void Extract(
    string folder,
    IProgress<double>? progress = null,
    CancellationToken cancel = default
  )
  {
    // At least 1, so an installer of empty files does not divide by zero.
    var total = Math.Max(Size, 1L);
    var done = 0L;
    var buffer = new byte[64 * 1024];

    using var file = new FileStream(
      _path,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read,
      64 * 1024
    );

    foreach (var (destination, data) in _files)
    {
      cancel.ThrowIfCancellationRequested();
      if (data.Encrypted)
      {
        // The installer gets the password from somewhere else; this one has none.
        throw new InvalidDataException(
          "The installer's files are locked with a password."
        );
      }

      var target = Path.Combine(folder, destination);
      // A path with no folder part falls back to the target folder itself.
      Directory.CreateDirectory(Path.GetDirectoryName(target) ?? folder);

      // The chunk it lives in, read through to where its bytes start.
      var chunk = OpenChunk(file, data);
      // A squashed stream cannot seek, so the bytes before this file in the chunk are read and
      // thrown away.
      Skip(chunk, data.OffsetInChunk, buffer);

      using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
      using (var output = System.IO.File.Create(target))
      {
        if (data.CallsFiltered)
        {
          // Its bytes have to come whole before the filter is undone: a call near the
          // end of one piece would need the bytes of the next.
          var whole = new byte[data.Size];
          chunk.ReadExactly(whole);
          CallFilter.Undo(whole);
          hash.AppendData(whole);
          output.Write(whole);
          // A filtered file moves progress only once, after it is written whole.
          done += whole.Length;
        }
        else
        {
          var remaining = data.Size;
          while (remaining > 0)
          {
            var want = (int)Math.Min(remaining, buffer.Length);
            chunk.ReadExactly(buffer, 0, want);
            hash.AppendData(buffer, 0, want);
            output.Write(buffer, 0, want);
            remaining -= want;
            done += want;
            progress?.Report((double)done / total);
          }
        }
      }

      // The SHA-1 is of the bytes after the filter is undone, so it is taken after Undo.
      if (!hash.GetHashAndReset().AsSpan().SequenceEqual(data.Sha1))
      {
        throw new InvalidDataException(
          $"The installer is damaged ({destination} does not match its checksum): "
            + "download it again from your GOG library."
        );
      }

      progress?.Report((double)done / total);
    }
  }

  /// <summary>
  /// The chunk the data lives in, past its mark: the file itself if it is stored, or a
  /// stream unpacking it (lzma or lzma2).
  /// </summary>
  private Stream OpenChunk(FileStream file, DataEntry data)
  {
    file.Position = _fileData + data.ChunkOffset;
    Span<byte> mark = stackalloc byte[4];
    file.ReadExactly(mark);
    // A chunk that does not start with the mark means the offsets are wrong or the file is
    // damaged.
    if (!mark.SequenceEqual(_chunkMark))
    {
      throw new InvalidDataException(
        "The installer is damaged: download it again from your GOG library."
      );
    }
    // A stored chunk is the file itself, left just past the mark.
    if (!data.Compressed || _compression == 0 /* Stored */)
      return file;

    // Where this file's bytes end in the unpacked chunk.
    var end = data.OffsetInChunk + data.Size;
    // Open lets only methods 0, 3 and 4 through, and 0 has returned above, so anything else here
    // is lzma.
    return _compression == 4 /* Lzma2 */
      ? new Lzma2Stream(file, end)
      : new LzmaStream(file);
  }

  /// <summary>Reads through a chunk: it may be a squashed stream, which cannot seek.</summary>
  private static void Skip(Stream chunk, long count, byte[] buffer)
  {
    while (count > 0)
    {
      var want = (int)Math.Min(count, buffer.Length);
      chunk.ReadExactly(buffer, 0, want);
      count -= want;
    }
  }

  /// <summary>
  /// The "zlb\x1a" mark at the start of each chunk.
  /// </summary>
  private static readonly byte[] _chunkMark = "zlb\u001A"u8.ToArray();
}
