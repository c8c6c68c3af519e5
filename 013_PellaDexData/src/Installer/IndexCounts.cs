namespace PellaDex.Data.Installer;

/// <summary>How many of each list the index has.</summary>
/// <param name="Languages">Its languages.</param>
/// <param name="Messages">Its messages.</param>
/// <param name="Permissions">Its permission entries.</param>
/// <param name="Types">Its setup types.</param>
/// <param name="Components">Its components.</param>
/// <param name="Tasks">Its tasks.</param>
/// <param name="Directories">The folders it creates.</param>
/// <param name="Files">What goes where, and how.</param>
/// <param name="Data">How that is stored: where its bytes live, and how big.</param>
internal readonly record struct IndexCounts(
  uint Languages,
  uint Messages,
  uint Permissions,
  uint Types,
  uint Components,
  uint Tasks,
  uint Directories,
  uint Files,
  uint Data
);
