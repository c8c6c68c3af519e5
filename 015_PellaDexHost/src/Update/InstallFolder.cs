namespace PellaDex.Host.Update;

/// <summary>What the folder this copy runs from allows: whether a package manager owns it, and
/// whether the game may change it.</summary>
internal static class InstallFolder
{
    /// <summary>The file system's root, where Flatpak and dpkg leave their marks.</summary>
    internal static string Root { get; set; } = "/";

    /// <summary>The package system that installed the folder ("Flatpak" or "deb"), or null for a
    /// copy unpacked by hand.</summary>
    public static string? Packaged(string folder)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
        // Inside the sandbox the root has .flatpak-info; seen from outside, the copy lies in a
        // Flatpak installation's app folder.
        if (File.Exists(Path.Combine(Root, ".flatpak-info")) || full.Replace('\\', '/').Contains("/flatpak/app/"))
            return "Flatpak";
        // dpkg lists every file it installed; a folder it lists is the package's.
        var list = Path.Combine(Root, "var", "lib", "dpkg", "info", "pelladex.list");
        return File.Exists(list) && File.ReadLines(list).Any(line => line == full) ? "deb" : null;
    }

    public static bool Writable(string folder)
    {
        try
        {
            var probe = Path.Combine(folder, ".pelladex-write-test");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The game's executable in the folder.</summary>
    public static string Program(string folder)
        => Path.Combine(folder, OperatingSystem.IsWindows() ? "PellaDex.Host.exe" : "PellaDex.Host");
}
