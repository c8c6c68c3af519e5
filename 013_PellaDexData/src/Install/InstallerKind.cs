namespace PellaDex.Data.Install;

// What a file handed in as the game's installer turned out to be.
public enum InstallerKind
{
    /// <summary>
    /// Zero is the default value, so an enum that was never set reads as Unknown.
    /// </summary>
    Unknown = 0,
    Offline = 1,
    GalaxyStub = 2,
}
