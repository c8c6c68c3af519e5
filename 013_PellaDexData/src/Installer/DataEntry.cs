namespace PellaDex.Data.Installer;

/// <summary>
/// One piece of data in the installer.
/// </summary>
/// <param name="ChunkOffset">
/// Where the chunk it lives in starts, counted from the start of the installer's file data.
/// </param>
/// <param name="OffsetInChunk">
/// Where its bytes start inside that chunk. Several files can share one chunk.
/// </param>
/// <param name="Size">
/// How many bytes it is once taken out of its chunk.
/// </param>
/// <param name="ChunkSize">
/// The chunk's packed size.
/// </param>
/// <param name="Sha1">
/// The SHA-1 of its bytes <b>after</b> the call filter has been undone, that is, of what
/// it is once put back together.
/// </param>
/// <param name="CallsFiltered">
/// Whether those bytes were changed before packing, to make the squashing work better.
/// Putting that back is turning every near jump and call from a relative address to an
/// absolute one.
/// </param>
/// <param name="Compressed">
/// Whether the chunk was squashed at all.
/// </param>
/// <param name="Encrypted">
/// Whether the chunk's bytes are locked with the installer's password. This reader does
/// not read the password.
/// </param>
internal sealed record DataEntry(
  long ChunkOffset,
  long OffsetInChunk,
  long Size,
  long ChunkSize,
  byte[] Sha1,
  bool CallsFiltered,
  bool Compressed,
  bool Encrypted
);
