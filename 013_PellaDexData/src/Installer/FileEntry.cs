namespace PellaDex.Data.Installer;

/// <summary>
/// One file the installer will put somewhere.
/// </summary>
/// <param name="Destination">
/// Where it goes. It starts with "{app}" for the game's folder (or with the constants
/// meaning other places the installer puts things).
/// </param>
/// <param name="Location">
/// Which data holds its bytes.
/// </param>
/// <param name="Check">
/// What must be the truth for GOG to put it in. Empty if nothing must.
/// </param>
/// <param name="IsUserFile">
/// A flag the installer sets on the file; only files that have it are taken out.
/// </param>
internal sealed record FileEntry(
  string Destination,
  uint Location,
  string Check,
  bool IsUserFile
);
