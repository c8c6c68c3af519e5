using PellaDex.Data.Toml;

namespace PellaDex.Modding;

/// <summary>
/// What a mod declares about itself, read from its <see cref="FileName"/>.
/// </summary>
public sealed record ModManifest(string Id, string Name, string Version, string Description,
    string? Assembly, string? Script = null)
{
    /// <summary>The file a mod folder declares itself in.</summary>
    public const string FileName = "mod.toml";

    /// <summary>The folder inside a mod that backs <c>Data.Read</c> — namespaced to the mod so two
    /// mods naming the same file cannot overwrite each other.</summary>
    public const string DataFolder = "data";

    /// <summary>The identity a mod's behaviour is bound to: id <b>and</b> version.</summary>
    public string Key => Id + "@" + Version;

    /// <summary>Read a manifest from mod.toml text. An id is required — the name falls back to the
    /// id, the version to "1" and the description to empty.</summary>
    public static ModManifest Parse(string text)
    {
        // Field treats a non-string value as absent, so a TOML `version = 2` (an integer) falls
        // back to "1" rather than "2".
        Dictionary<string, object?> toml = TomlReader.Parse(text);
        string id = Field(toml, "id") ?? throw new FormatException("mod.toml has no id.");
        // Field never returns a blank string, so the id reaching this check is never empty.
        if (!id.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.'))
            throw new FormatException($"The mod id \"{id}\" may hold only letters, digits, '-', '_' and '.'.");

        string? assembly = Field(toml, "assembly");
        string? script = Field(toml, "script");
        // Naming neither an assembly nor a script is accepted; only both together is refused.
        if (assembly is not null && script is not null)
            throw new FormatException("mod.toml names both an assembly and a script; a mod has one or the other.");

        return new ModManifest(id, Field(toml, "name") ?? id, Field(toml, "version") ?? "1",
            Field(toml, "description") ?? "", assembly, script);
    }

    /// <summary>
    /// Values are trimmed, and whitespace-only counts as absent.
    /// </summary>
    static string? Field(Dictionary<string, object?> toml, string key) =>
        toml.TryGetValue(key, out object? value) && value is string s && s.Trim().Length > 0 ? s.Trim() : null;
}
