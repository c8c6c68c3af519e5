namespace PellaDex.Data.Install;

/// <summary>
/// The places the tools look for an install before being asked: the usual GOG library folders on
/// Windows and the usual Wine prefix spots elsewhere. Finding nothing here is normal and says nothing
/// about whether the game is actually there, so a path is only ever offered as a suggestion.
/// </summary>
public static class InstallFinder
{
    /// <summary>
    /// Install trees that already hold the game, in the order they are tried. Most candidates are a
    /// parent folder rather than the tree itself, so each entry is resolved before use.
    /// </summary>
    public static IReadOnlyList<string> Find()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        var roots = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            // Only fixed drives are searched, so removable and network drives are never scanned.
            foreach (var drive in DriveInfo.GetDrives()
                .Where(d => d.DriveType == DriveType.Fixed)
                .Select(d => d.RootDirectory.FullName))
            {
                roots.Add(Path.Combine(drive, "GOG Games"));
                roots.Add(Path.Combine(drive, "Program Files (x86)", "GOG Galaxy", "Games"));
                roots.Add(Path.Combine(drive, "Program Files", "GOG Galaxy", "Games"));
                roots.Add(Path.Combine(drive, "Games"));
            }
        }
        else
        {
            roots.Add(Path.Combine(home, "GOG Games"));
            roots.Add(Path.Combine(home, "Games"));
            roots.Add(Path.Combine(home, ".wine", "drive_c", "GOG Games"));
            roots.Add(Path.Combine(home, ".wine", "drive_c", "Program Files (x86)", "GOG Galaxy", "Games"));

            // A CrossOver or Whisky bottle holds the whole C: drive of its Windows install under its
            // application support folder, with the GOG library folders at the usual place inside it.
            roots.AddRange(Under(Path.Combine(home, "Games"), "drive_c", "GOG Games"));
            roots.AddRange(Under(
                Path.Combine(home, "Library", "Application Support", "CrossOver", "Bottles"),
                "drive_c", "GOG Games"));
        }

        // Each root is tried as-is and with the game folder appended, since either may be the
        // tree. Resolve returning null drops the entry via OfType.
        var candidates = roots
            .SelectMany(r => new[] { r, Path.Combine(r, GameInstall.FolderName) })
            .Where(Directory.Exists)
            .Select(GameInstall.Resolve)
            .OfType<string>();

        // The installer the player has put in their downloads is as good as the library: it can be
        // checked and run from there, and an unknown executable is worth nothing.
        var downloaded = Downloaded(InstallerKind.Offline);

        // Distinct keeps the first occurrence, so found installs stay ahead of downloaded
        // installers. Case is ignored so one tree reached from two roots is listed once.
        return [.. candidates.Concat(downloaded).Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>True when the Galaxy stub installer is sitting in one of the usual downloads folders.</summary>
    public static bool GalaxyStubDownloaded() => Downloaded(InstallerKind.GalaxyStub).Any();

    /// <summary>
    /// The installer executables of the given kind the player has kept, under the usual name, in the
    /// folders a download lands in.
    /// </summary>
    private static IEnumerable<string> Downloaded(InstallerKind kind)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        foreach (var folder in new[] { Path.Combine(home, "Downloads"), Path.Combine(home, "Desktop") })
        {
            string[] found;
            try
            {
                found = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.exe") : [];
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable folder is skipped and the other folder is still searched.
                continue;
            }

            // GetFiles gives no set order, so sorting ordinally keeps the result the same from run
            // to run.
            foreach (var file in found
                .Where(f => Path.GetFileName(f).Contains("pax_imperia", StringComparison.OrdinalIgnoreCase))
                .Order(StringComparer.Ordinal))
            {
                // The name match only narrows the list. Identify decides the kind, so a file named
                // like the installer but of another kind is left out.
                if (InstallerCheck.Identify(file) == kind)
                    yield return file;
            }
        }
    }

    private static IEnumerable<string> Under(string folder, params string[] rest)
    {
        if (!Directory.Exists(folder))
            return [];
        try
        {
            // GetDirectories runs eagerly inside the try, and only the path joining is deferred,
            // so no IO error escapes later.
            return Directory.GetDirectories(folder).Select(d => Path.Combine([d, .. rest]));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
