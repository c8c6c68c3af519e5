namespace PellaDex.Data.Installer;

/// <summary>
/// The offsets Inno's loader stamps into a finished installer, through which it finds its
/// own setup data and file data.
/// </summary>
internal readonly record struct LoaderTable(long SetupData, long FileData);
