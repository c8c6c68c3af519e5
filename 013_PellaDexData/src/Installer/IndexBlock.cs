using System.Buffers.Binary;

using PellaDex.Data.Compression;
using PellaDex.Data.Png;

namespace PellaDex.Data.Installer;

/// <summary>Reads one of the index's blocks, which can be on its own as well as in it.</summary>
internal static class IndexBlock
{
  private const int Piece = 4096;

  /// <summary>
  /// Decodes one block sitting at the file's current position — a stored index's, or the
  /// one heading a squashed index — piece by piece, each one checked by its own crc (and
  /// the block's header checked by the crc in front of it). What comes back is the
  /// inflated stream plainly readable.
  /// </summary>
  public static Stream Open(Stream file)
  {
    // The header is a crc of the 5 bytes after it, the block's length, then one byte saying
    // whether it is squashed.
    Span<byte> head = stackalloc byte[9];
    file.ReadExactly(head);
    var crc = BinaryPrimitives.ReadUInt32LittleEndian(head);
    if (Crc32.Compute(head[4..]) != crc)
    {
      throw new InvalidDataException(
        "The installer is damaged: download it again from your GOG library."
      );
    }
    var length = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
    var squashed = head[8] != 0;
    // A ridiculous size is a damaged index, not memory to ask for.
    if (length > 256 * 1024 * 1024)
    {
      throw new InvalidDataException(
        "The installer is damaged: download it again from your GOG library."
      );
    }

    var block = new byte[length];
    file.ReadExactly(block);

    var all = new MemoryStream(block.Length);
    var at = 0;
    while (at < block.Length)
    {
      // A piece needs its 4-byte crc and at least one byte of data.
      if (block.Length - at < 5)
      {
        throw new InvalidDataException(
          "The installer is damaged: download it again from your GOG library."
        );
      }
      var want = BinaryPrimitives.ReadUInt32LittleEndian(block.AsSpan(at));
      // Pieces are 4096 bytes, bar the last. A 5000-byte block holds a crc and 4096 bytes, then a
      // crc and 900 bytes.
      var piece = block.AsSpan(at + 4, Math.Min(Piece, block.Length - at - 4));
      if (Crc32.Compute(piece) != want)
      {
        throw new InvalidDataException(
          "The installer is damaged: download it again from your GOG library."
        );
      }
      all.Write(piece);
      at += 4 + piece.Length;
    }

    all.Position = 0;
    // Only the pieces' data was kept, so the crcs never reach the decoder.
    return squashed ? new LzmaStream(all) : all;
  }
}
