namespace PellaDex.Modding;

/// <summary>
/// Every word the mod layer says to the player on its own: what the game itself finds
/// wrong with a mod — a mod's author is the reader.
/// </summary>
internal static class Strings
{
    /// <summary>
    /// These are composite format strings: each {n} needs an argument at that position when
    /// formatted. Strings without placeholders are shown as they stand.
    /// </summary>
    public const string NoId = "mod.toml has no id.";
    public const string BadId = "The mod id \"{0}\" may hold only letters, digits, '-', '_' and '.'.";
    /// <summary>
    /// {0} is where the mod was found, {1} the reason it could not be read.
    /// </summary>
    public const string Unreadable = "Mod in {0} could not be read: {1}";
    public const string Duplicate = "Mod in {0} has the id \"{1}\", already taken by another; left out.";
    public const string NotFound = "Mod \"{0}\" is turned on but not in the mods folder.";
    public const string AssemblyFailed = "Mod \"{0}\": its assembly {1} could not be loaded: {2}";
    public const string NoEntry = "Mod \"{0}\": its assembly has no public class implementing IMod.";
    public const string LoadFailed = "Mod \"{0}\" failed while loading: {1}";
    public const string AssemblyAndScript = "mod.toml names both an assembly and a script; a mod has one or the other.";
    public const string ScriptMissing = "Mod \"{0}\": its script {1} is not in its folder.";
    public const string ScriptFailed = "Mod \"{0}\": its script failed: {1}";
    public const string HookFailed = "Mod \"{0}\" hit an error and skipped that step: {1}";

    // The save's own list of the mods it was played with — what turning one off or on
    // behind its back would otherwise be done to it in silence.
    public const string SaveModMissing =
        "This game was played with the mod {0}, which is not turned on. The game goes on without it, and keeps its saved state for when it is turned on again.";
    /// <summary>
    /// Three arguments: the mod, its version in the save, then its version now.
    /// </summary>
    public const string SaveModChanged =
        "The mod {0} was version {1} when this game was saved; it is now {2}.";
    public const string SaveModAdded =
        "The mod {0} was not in this game when it was saved; it joins it now.";
}
