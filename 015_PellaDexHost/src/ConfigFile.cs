using System.Globalization;
using System.Text;
using PellaDex.Data.Toml;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>The pelladex config file: the game's preferences, the player name, the lobby and
/// the mod list.</summary>
internal static class ConfigFile
{
    public const string FileName = "pelladex.toml";
    const string Table = "preferences";
    const string LobbyTable = "lobby";
    const string PlayerTable = "player";
    const string ModsTable = "mods";

    /// <summary>The mods on by default, in the order the file lists them.</summary>
    public static List<string> EnabledMods(string path)
    {
        try
        {
            if (!File.Exists(path))
                return new List<string>();
            var root = TomlReader.Parse(File.ReadAllText(path));
            // Only string entries count, and empty ones are dropped; a missing table, or one of
            // any other shape, gives no mods.
            return root.GetValueOrDefault(ModsTable) is Dictionary<string, object> mods
                && mods.GetValueOrDefault("enabled") is List<object> enabled
                ? enabled.OfType<string>().Where(s => s.Length > 0).ToList()
                : new List<string>();
        }
        catch (Exception error) when (error is FormatException or IOException)
        {
            // A malformed or unreadable file gives no mods rather than stopping the start.
            return new List<string>();
        }
    }

    /// <summary>The preferences a start needs before the game tables load, read straight from
    /// the config file.</summary>
    public static Dictionary<string, int> EarlyPreferences(string? path)
    {
        try
        {
            // TOML integers arrive as long. Values outside the int range, and values that are not
            // integers, are skipped rather than clamped.
            if (path is not null && File.Exists(path)
                && TomlReader.Parse(File.ReadAllText(path)).GetValueOrDefault(Table) is Dictionary<string, object> preferences)
                return preferences
                    .Where(kv => kv.Value is long n && n is >= int.MinValue and <= int.MaxValue)
                    .ToDictionary(kv => kv.Key, kv => (int)(long)kv.Value);
            return new Dictionary<string, int>();
        }
        catch (Exception error) when (error is FormatException or IOException)
        {
            return new Dictionary<string, int>();
        }
    }

    /// <summary>Read the saved preferences, player and lobby into the app's interface, writing a
    /// file with the defaults when none exists yet.</summary>
    public static void Load(string path, string dataFolder, UiApp app, TextWriter errors)
    {
        var preferences = app.Preferences;
        foreach (var name in Preferences.Defaults.Keys)
            preferences.Get(name);
        if (!File.Exists(path))
        {
            // The original game's preferences file, taken over when it is here.
            var original = Path.Combine(dataFolder, "original", "Data", "PrefData");
            if (File.Exists(original))
                preferences.Load(Data.Tables.Preferences.Parse(File.ReadAllBytes(original))
                    .Where(kv => kv.Value is int or bool)
                    .Select(kv => new KeyValuePair<string, int>(kv.Key, kv.Value is bool b ? (b ? 1 : 0) : (int)kv.Value)));
            // Written straight away, so the next start reads this file and not the original.
            // Save's exceptions are not caught here.
            Save(path, app);
            return;
        }
        try
        {
            var root = TomlReader.Parse(File.ReadAllText(path));
            if (root.TryGetValue(Table, out var raw) && raw is Dictionary<string, object> table)
                preferences.Load(table
                    .Where(kv => kv.Value is long)
                    .Select(kv => new KeyValuePair<string, int>(kv.Key, checked((int)(long)kv.Value))));
            var player = root.GetValueOrDefault(PlayerTable) as Dictionary<string, object>;
            var lobby = root.GetValueOrDefault(LobbyTable) as Dictionary<string, object>;
            // The player's own table first; the old lobby table's name where there was none.
            var name = (player?.GetValueOrDefault("name") ?? lobby?.GetValueOrDefault("name")) as string;
            // A blank or whitespace-only name keeps the name the app already has.
            if (name is not null && name.Trim().Length > 0)
                app.PlayerName = name.Trim();
            // An empty address is still taken, after trimming.
            if ((lobby?.GetValueOrDefault("private")) is string host)
                app.LobbyAddress = host.Trim();
        }
        catch (Exception error) when (error is FormatException or OverflowException or IOException)
        {
            errors.WriteLine($"Could not read the config file {path} ({error.Message}); using the defaults.");
        }
    }

    /// <summary>Write the preferences, player and lobby, rewriting the file whole.</summary>
    public static void Save(string path, UiApp app)
    {
        // Whole to `path.new`, then swapped in.
        var temp = path + ".new";
        // A failed write leaves the old file whole; only a complete text gets moved over it.
        File.WriteAllText(temp, Text(app));
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>The file itself.</summary>
    public static string Text(UiApp app)
    {
        var preferences = app.Preferences;
        var builder = new StringBuilder();
        builder.Append("# PellaDex settings. Written when they change and when the game closes.\n\n[")
               .Append(Table).Append("]\n");
        // Ordinal order keeps the rewritten file stable between saves. Keys that are not bare are
        // left out, so they are lost on a rewrite.
        foreach (var (name, value) in preferences.Values
            .Where(kv => IsBareKey(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
            builder.Append(name).Append(" = ")
                   .Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("\n[").Append(PlayerTable).Append("]\nname = ").Append(Quoted(app.PlayerName)).Append('\n');
        builder.Append("\n[").Append(LobbyTable).Append("]\nprivate = ").Append(Quoted(app.LobbyAddress)).Append('\n');
        builder.Append("\n[").Append(ModsTable).Append("]\nenabled = [")
               .Append(string.Join(", ", app.EnabledMods.Select(Quoted))).Append("]\n");
        return builder.ToString();
    }

    static string Quoted(string text)
    {
        var builder = new StringBuilder("\"");
        foreach (var character in text)
            switch (character)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append(@"\\"); break;
                // Control characters below 0x20, such as tab and newline, are dropped rather than
                // escaped.
                default: if (character >= 0x20) builder.Append(character); break;
            }
        return builder.Append('"').ToString();
    }

    /// <summary>Keys the simple bare form can write; the rest would not survive a rewrite
    /// unquoted.</summary>
    static bool IsBareKey(string name)
        => name.Length > 0 && name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
}
