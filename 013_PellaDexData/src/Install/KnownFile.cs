namespace PellaDex.Data.Install;

/// <summary>
/// A file the offline installer places, with its expected size and SHA-256 hash.
/// </summary>
internal readonly record struct KnownFile(string Path, long Size, string Sha256);
