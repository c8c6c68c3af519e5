using PellaDex.Sim;

namespace PellaDex.Ui;

/// <summary>The Settings screen's switches as config entries: a name to value dictionary where a value
/// not set yet falls back to its declared default.</summary>
public sealed class Preferences
{
    public const string PlaySurfaceAnim = nameof(PlaySurfaceAnim);
    public const string PlayMovies = nameof(PlayMovies);
    public const string AutoSaveGame = nameof(AutoSaveGame);
    public const string GameSpeed = nameof(GameSpeed);
    public const string CombatKeyScroll = nameof(CombatKeyScroll);
    public const string CombatScroll = nameof(CombatScroll);
    /// <summary>
    /// The stored key differs from the constant's name. Stored entries are found by this string, so
    /// changing it loses saved values.
    /// </summary>
    public const string SoundFxVolume = "SoundFXVolume";
    public const string RedbookVolume = nameof(RedbookVolume);
    public const string VoiceVolume = nameof(VoiceVolume);
    public const string MasterVolume = nameof(MasterVolume);
    public const string UpscaledArt = nameof(UpscaledArt);
    public const string TextFont = nameof(TextFont);
    public const string TextOutline = nameof(TextOutline);
    public const string Fullscreen = nameof(Fullscreen);
    public const string MovingStars = nameof(MovingStars);
    public const string StarSpeed = nameof(StarSpeed);
    public const string MadeSkies = nameof(MadeSkies);
    public const string VSync = nameof(VSync);
    /// <summary>
    /// Stored under a different name than the constant; the string is what is saved.
    /// </summary>
    public const string ZeroPauses = "SpeedZeroPauses";
    public const string PauseInBackground = nameof(PauseInBackground);
    public const string AskedFixes = nameof(AskedFixes);
    /// <summary>
    /// No entry in Defaults, so this reads 0 until set or loaded. The same holds for FleetId and
    /// PreferredSpecies.
    /// </summary>
    public const string FlagId = "FlagID";
    public const string FleetId = "FleetID";
    public const string PreferredSpecies = nameof(PreferredSpecies);
    public const string CheckUpdates = nameof(CheckUpdates);
    public const string WindowX = nameof(WindowX);
    public const string WindowY = nameof(WindowY);
    public const string WindowWidth = nameof(WindowWidth);
    public const string WindowHeight = nameof(WindowHeight);
    public const string WindowMaximized = nameof(WindowMaximized);
    public const string UpdatePreReleases = nameof(UpdatePreReleases);
    private readonly Dictionary<string, int> _values = [];

    /// <summary>The preference name of each fix, "Fix" followed by the fix's name; <see cref="ChosenFixes"/>
    /// builds the fix mask from the ones whose switch is on.</summary>
    public static IReadOnlyDictionary<Fixes, string> FixNames { get; } = Enum.GetValues<Fixes>()
        .Where(f => f != default)
        .ToDictionary(f => f, f => "Fix" + f);

    /// <summary>The value each preference has until the player changes it.</summary>
    public static IReadOnlyDictionary<string, int> Defaults { get; } = new Dictionary<string, int>
    {
        [PlaySurfaceAnim] = 1,
        [PlayMovies] = 1,
        [AutoSaveGame] = 1,
        [GameSpeed] = 3,
        [CombatKeyScroll] = 15,
        [CombatScroll] = 15,
        [SoundFxVolume] = 96,
        [RedbookVolume] = 96,
        [VoiceVolume] = 96,
        [MasterVolume] = 127,
        [UpscaledArt] = 1,
        [TextFont] = 2,
        [TextOutline] = 1,
        [Fullscreen] = 0,
        [MovingStars] = 1,
        [StarSpeed] = 50,
        [MadeSkies] = 1,
        [VSync] = 1,
        [ZeroPauses] = 1,
        [PauseInBackground] = 0,
        [AskedFixes] = 0,
        [CheckUpdates] = 1,
        [UpdatePreReleases] = 1,
        [WindowX] = 0,
        [WindowY] = 0,
        [WindowWidth] = 0,
        [WindowHeight] = 0,
        [WindowMaximized] = 0,
    };

    /// <summary>Raised when a switch changes; the argument is the preference's name.</summary>
    public event Action<string>? Changed;

    /// <summary>Every preference read or set so far.</summary>
    public IReadOnlyDictionary<string, int> Values => _values;

    /// <summary>
    /// The first read stores the default, or 0 for a name with no default, so Values lists it.
    /// Changed is not raised.
    /// </summary>
    public int Get(string name)
    {
        if (!_values.TryGetValue(name, out int value))
        {
            value = Defaults.GetValueOrDefault(name);
            _values[name] = value;
        }

        return value;
    }

    /// <summary>A switch is on when its value is not 0.</summary>
    public bool Flag(string name)
        => Get(name) != 0;

    public void Set(string name, int value, bool notify = true)
    {
        // A name never read or set counts as changed, even if the value equals its default.
        bool changed = !_values.TryGetValue(name, out int previous) || previous != value;
        _values[name] = value;
        // With notify false the value is stored silently.
        if (notify && changed)
        {
            Changed?.Invoke(name);
        }
    }

    /// <summary>Take stored entries as they are, without raising <see cref="Changed"/>.</summary>
    public void Load(IEnumerable<KeyValuePair<string, int>> values)
    {
        // Overwrites what is already there and keeps names that have no default.
        foreach ((string name, int value) in values)
        {
            _values[name] = value;
        }
    }

    /// <summary>The game's fix mask: every fix whose switch is on.</summary>
    public Fixes ChosenFixes()
        => FixNames.Where(kv => Flag(kv.Value)).Aggregate(default(Fixes), (all, kv) => all | kv.Key);
}
