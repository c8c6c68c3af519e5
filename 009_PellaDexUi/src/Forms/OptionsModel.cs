/*
 * Holds the options screen's state. Each preference property reads straight from the preferences
 * and writes through Keep, which stores a value only when it differs and then raises the calling
 * property. Setters also raise any display property that depends on them, such as flag and ship
 * images or percentage texts. The mods list is built lazily by ShowMods from the app's enabled and
 * available mods. Toggling or moving a mod edits the app's enabled list and then rebuilds the rows
 * with the same mod picked. Tick polls the update state and raises the update properties only when
 * a snapshot of them changes.
 */
using System.Collections.ObjectModel;
using PellaDex.Forms;
using PellaDex.Forms.Controls;

namespace PellaDex.Ui.Forms;

/// <summary>
/// The options screen, as state: the player's name, the preferences kept in the preferences file,
/// and the choices each setting offers. Every setting is written to the preferences as it changes.
/// </summary>
public sealed class OptionsModel : Observable
{
    private UiApp _app;
    private readonly Preferences _prefs;
    private string _name;
    /// <summary>
    /// Stays null until Mods is first read. After that the same collection is cleared and refilled,
    /// so a list bound to it stays attached.
    /// </summary>
    private ObservableCollection<object>? _mods;
    /// <summary>
    /// Parallel to the rows in _mods: row i shows _modOrder[i], and ModIndex indexes both.
    /// </summary>
    private List<ModListing> _modOrder = new();
    /// <summary>
    /// -1 means no mod is picked.
    /// </summary>
    private int _modIndex = -1;
    /// <summary>
    /// Starts as (null, false, false). UpdateStatus never returns null, so the first Tick always
    /// raises the update properties.
    /// </summary>
    private (string, bool, bool) _updateShown;

    public OptionsModel(UiApp app)
    {
        _app = app;
        _prefs = _app.Preferences;
        _name = _app.PlayerName;
        // Stock species names, in the order SpeciesIndex counts them.
        Species = [.. _app.Assets.LoadStockSpecies().Select(s => s.Name)];
        TextFonts = ["The game's own", "The game's own, upscaled", "Modern"];
        TextOutlines = ["None", "Black, keeping colors", "Black, white text"];
    }

    public string Name
    {
        get => _name;
        // The box keeps the raw text. The app only receives the trimmed name when it is not blank,
        // so clearing the box leaves the app's last name in place.
        set { if (Set(ref _name, value) && value.Trim().Length > 0) _app.PlayerName = value.Trim(); }
    }

    public IReadOnlyList<string> Species { get; }

    public int SpeciesIndex
    {
        // With no species the range collapses to 0..0, so the index reads 0.
        get => Math.Clamp(_prefs.Get("PreferredSpecies"), 0, Math.Max(0, Species.Count - 1));
        set => Keep("PreferredSpecies", value);
    }

    /// <summary>The empire's 1-based flag, kept between one and thirty.</summary>
    public int Flag
    {
        // Stored 0-based and shown 1-based. For example, a stored 31 reads as 31 % 30 + 1 = 2.
        get => _prefs.Get("FlagID") % 30 + 1;
        // Keep raises Flag itself, and FlagImage depends on Flag, so it is raised here.
        set { Keep("FlagID", value - 1); Changed(nameof(FlagImage)); }
    }

    /// <summary>
    /// Flag 5 gives "Empire:3004".
    /// </summary>
    public string FlagImage => "Empire:" + (3000 + Flag - 1).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The empire's 1-based fleet colour, kept between one and sixteen.</summary>
    public int Fleet
    {
        get => _prefs.Get("FleetID") % 16 + 1;
        // Both ship images depend on Fleet, so each is raised here.
        set { Keep("FleetID", value - 1); Changed(nameof(ShipSmall)); Changed(nameof(ShipMedium)); }
    }

    public string ShipSmall => Ship(1101);
    public string ShipMedium => Ship(1301);

    public bool Fullscreen { get => _prefs.Flag("Fullscreen"); set => Keep("Fullscreen", value ? 1 : 0); }
    public bool UpscaledArt { get => _prefs.Flag("UpscaledArt"); set => Keep("UpscaledArt", value ? 1 : 0); }
    public bool MovingStars { get => _prefs.Flag("MovingStars"); set => Keep("MovingStars", value ? 1 : 0); }

    /// <summary>
    /// Each fix toggle stores under the name that Preferences.FixNames gives its Sim.Fixes value.
    /// Keep raises the property by its own name, such as FixComputerKeepsShips.
    /// </summary>
    public bool FixComputerKeepsShips { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ComputerKeepsShips]); set => Keep(Preferences.FixNames[Sim.Fixes.ComputerKeepsShips], value ? 1 : 0); }
    public bool FixScrapUnderWork { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ScrapUnderWork]); set => Keep(Preferences.FixNames[Sim.Fixes.ScrapUnderWork], value ? 1 : 0); }
    public bool FixShipyardOverflow { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ShipyardOverflow]); set => Keep(Preferences.FixNames[Sim.Fixes.ShipyardOverflow], value ? 1 : 0); }
    public bool FixFleetsJoinBattles { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.FleetsJoinBattles]); set => Keep(Preferences.FixNames[Sim.Fixes.FleetsJoinBattles], value ? 1 : 0); }
    public bool FixPlanetBattleSides { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.PlanetBattleSides]); set => Keep(Preferences.FixNames[Sim.Fixes.PlanetBattleSides], value ? 1 : 0); }
    public bool FixShotsHitPlanets { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ShotsHitPlanets]); set => Keep(Preferences.FixNames[Sim.Fixes.ShotsHitPlanets], value ? 1 : 0); }
    public bool FixShotsLeadTrue { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ShotsLeadTrue]); set => Keep(Preferences.FixNames[Sim.Fixes.ShotsLeadTrue], value ? 1 : 0); }
    public bool FixExperienceOnce { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ExperienceOnce]); set => Keep(Preferences.FixNames[Sim.Fixes.ExperienceOnce], value ? 1 : 0); }
    public bool FixOwnYardRefits { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.OwnYardRefits]); set => Keep(Preferences.FixNames[Sim.Fixes.OwnYardRefits], value ? 1 : 0); }
    public bool FixColonizeNeedsShip { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.ColonizeNeedsShip]); set => Keep(Preferences.FixNames[Sim.Fixes.ColonizeNeedsShip], value ? 1 : 0); }
    public bool FixTradeKeepsAllShips { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.TradeKeepsAllShips]); set => Keep(Preferences.FixNames[Sim.Fixes.TradeKeepsAllShips], value ? 1 : 0); }
    public bool FixStrangersIndifferent { get => _prefs.Flag(Preferences.FixNames[Sim.Fixes.StrangersIndifferent]); set => Keep(Preferences.FixNames[Sim.Fixes.StrangersIndifferent], value ? 1 : 0); }

    public bool ZeroPauses { get => _prefs.Flag("SpeedZeroPauses"); set => Keep("SpeedZeroPauses", value ? 1 : 0); }
    public bool PauseInBackground { get => _prefs.Flag("PauseInBackground"); set => Keep("PauseInBackground", value ? 1 : 0); }
    public bool VSync { get => _prefs.Flag("VSync"); set => Keep("VSync", value ? 1 : 0); }
    public bool MadeSkies { get => _prefs.Flag("MadeSkies"); set => Keep("MadeSkies", value ? 1 : 0); }

    /// <summary>The slider's 0..100 percentage, kept between those bounds.</summary>
    public int StarSpeed
    {
        // Clamped both when read and when written, so out-of-range stored values still show within
        // 0..100.
        get => Math.Clamp(_prefs.Get("StarSpeed"), 0, 100);
        set { Keep("StarSpeed", Math.Clamp(value, 0, 100)); Changed(nameof(StarSpeedText)); }
    }

    public string StarSpeedText => $"Star speed: {StarSpeed}%";
    public int MasterVolume
    {
        // Stored on a 0..127 scale and shown as a percentage. A stored 64 reads as round(50.39) =
        // 50; writing 50 stores round(63.5) = 64, since Math.Round goes to even, so the value
        // survives the round trip.
        get => (int)Math.Round(Math.Clamp(_prefs.Get("MasterVolume"), 0, 127) * 100.0 / 127.0);
        // The same scaling and rounding apply to the other three volumes below.
        set { Keep("MasterVolume", (int)Math.Round(Math.Clamp(value, 0, 100) * 127.0 / 100.0)); Changed(nameof(MasterVolumeText)); }
    }
    public string MasterVolumeText => $"Master volume: {MasterVolume}%";

    public int MusicVolume
    {
        get => (int)Math.Round(Math.Clamp(_prefs.Get("RedbookVolume"), 0, 127) * 100.0 / 127.0);
        set { Keep("RedbookVolume", (int)Math.Round(Math.Clamp(value, 0, 100) * 127.0 / 100.0)); Changed(nameof(MusicVolumeText)); }
    }
    public string MusicVolumeText => $"Music: {MusicVolume}%";

    public int EffectsVolume
    {
        get => (int)Math.Round(Math.Clamp(_prefs.Get("SoundFXVolume"), 0, 127) * 100.0 / 127.0);
        set { Keep("SoundFXVolume", (int)Math.Round(Math.Clamp(value, 0, 100) * 127.0 / 100.0)); Changed(nameof(EffectsVolumeText)); }
    }
    public string EffectsVolumeText => $"Sound effects: {EffectsVolume}%";

    public int VoicesVolume
    {
        get => (int)Math.Round(Math.Clamp(_prefs.Get("VoiceVolume"), 0, 127) * 100.0 / 127.0);
        set { Keep("VoiceVolume", (int)Math.Round(Math.Clamp(value, 0, 100) * 127.0 / 100.0)); Changed(nameof(VoicesVolumeText)); }
    }
    public string VoicesVolumeText => $"Voices: {VoicesVolume}%";

    public bool PlayMovies { get => _prefs.Flag("PlayMovies"); set => Keep("PlayMovies", value ? 1 : 0); }

    public IReadOnlyList<string> TextFonts { get; }
    public int TextFont
    {
        // Clamped to the three entries in TextFonts.
        get => Math.Clamp(_prefs.Get("TextFont"), 0, 2);
        set => Keep("TextFont", value);
    }

    public IReadOnlyList<string> TextOutlines { get; }
    public int TextOutline
    {
        // Clamped to the three entries in TextOutlines.
        get => Math.Clamp(_prefs.Get("TextOutline"), 0, 2);
        set => Keep("TextOutline", value);
    }

    /// <summary>The mods as rows with a check each, filled the first time they are asked for.</summary>
    public ObservableCollection<object> Mods
    {
        get
        {
            // _mods is assigned before ShowMods runs, so ShowMods' ??= reuses this instance rather
            // than making another.
            if (_mods is null) { _mods = []; ShowMods(null); }
            return _mods;
        }
    }

    public int ModIndex
    {
        get => _modIndex;
        // Set returns true only on a real change, so the dependent properties are raised only
        // then.
        set { if (Set(ref _modIndex, value)) { Changed(nameof(ModPicked)); Changed(nameof(ModDetails)); } }
    }

    /// <summary>
    /// The index is checked against _modOrder, so -1 and indexes left over from a longer list both
    /// count as unpicked.
    /// </summary>
    public bool ModPicked => ModIndex >= 0 && ModIndex < _modOrder.Count;

    /// <summary>The picked mod's name, version and description, or a hint when there are no mods.</summary>
    public string ModDetails
    {
        get
        {
            if (ModPicked)
                return $"{_modOrder[ModIndex].Name} {_modOrder[ModIndex].Version}: {_modOrder[ModIndex].Description}";
            // When mods exist but none is picked, the details are empty.
            return _app.AvailableMods.Count == 0
                ? "No mods: put them in the mods folder beside the config file."
                : "";
        }
    }

    public void OnToggleMod()
    {
        if (!ModPicked) return;
        var id = _modOrder[ModIndex].Id;
        // If Remove finds nothing, the mod was disabled and is appended, so a newly enabled mod
        // runs last.
        if (!_app.EnabledMods.Remove(id)) _app.EnabledMods.Add(id);
        ShowMods(id);
    }

    public void OnModUp() => MoveMod(-1);
    public void OnModDown() => MoveMod(1);

    private void MoveMod(int by)
    {
        if (!ModPicked) return;
        // Only enabled mods have a run position; a disabled mod returns here and stays put.
        int at = _app.EnabledMods.IndexOf(_modOrder[ModIndex].Id);
        if (at < 0) return;
        // Clamping makes moving the first mod up, or the last down, reinsert it where it was.
        int to = Math.Clamp(at + by, 0, _app.EnabledMods.Count - 1);
        string id = _app.EnabledMods[at];
        _app.EnabledMods.RemoveAt(at);
        _app.EnabledMods.Insert(to, id);
        ShowMods(id);
    }

    /// <summary>Lists the enabled mods in the order they run, then the others by name,
    /// and picks the one given.</summary>
    private void ShowMods(string? picked)
    {
        // An enabled id with no matching available mod yields null from FirstOrDefault, and OfType
        // drops it. Disabled mods follow, sorted by name ignoring case.
        _modOrder = _app.EnabledMods.Select(id => _app.AvailableMods.FirstOrDefault(m => m.Id == id))
            .OfType<ModListing>()
            .Concat(_app.AvailableMods.Where(m => !_app.EnabledMods.Contains(m.Id))
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
            .ToList();
        var items = _mods ??= [];
        items.Clear();
        foreach (var mod in _modOrder)
            items.Add(new ToggleItem(mod.Name + " " + mod.Version, _app.EnabledMods.Contains(mod.Id)));
        // FindIndex gives -1 when the picked id is no longer listed, which leaves nothing picked.
        ModIndex = picked is null ? -1 : _modOrder.FindIndex(m => m.Id == picked);
        // Raised even when ModIndex kept its value, because the mod at that index may have
        // changed.
        Changed(nameof(ModDetails));
    }

    public bool CheckUpdates { get => _prefs.Flag("CheckUpdates"); set => Keep("CheckUpdates", value ? 1 : 0); }
    public bool UpdatePreReleases { get => _prefs.Flag("UpdatePreReleases"); set => Keep("UpdatePreReleases", value ? 1 : 0); }

    /// <summary>
    /// Empty parts are dropped, so no stray spaces appear when either the version or the status is
    /// blank.
    /// </summary>
    public string UpdateStatus => string.Join(" ", new[]
    {
        _app.Updates.Running.Length > 0 ? $"You have PellaDex {_app.Updates.Running}." : "",
        _app.Updates.Status,
    }.Where(t => t.Length > 0));

    public bool CanCheckUpdates => !_app.Updates.Busy;
    /// <summary>
    /// True only when a release is available and no check or download is running.
    /// </summary>
    public bool CanUpdate => _app.Updates is { Available: not null, Busy: false };

    /// <summary>
    /// Guarded again, because the button may be pressed before a Tick has disabled it.
    /// </summary>
    public void OnCheckUpdates() { if (CanCheckUpdates) _app.Request(new HostRequest(HostRequestKind.CheckForUpdates, null, null, null)); }

    public void OnUpdateNow()
    {
        if (!CanUpdate) return;
        // Marking the update as offered stops the start menu from offering it again.
        _app.Updates.Offered = true; // not offered again on the menu we come back to
        // Switches to the start screen before StartUpdate runs.
        _app.Switch(Screens.ScreenMode.GameStart, false);
        _app.StartUpdate();
    }

    public void Tick()
    {
        // A check or a download that answers while the screen is open is shown as it ticks.
        (string, bool, bool) v = (UpdateStatus, CanCheckUpdates, CanUpdate);
        // Tuples compare by value, so nothing is raised while the status and both flags stay the
        // same.
        if (v != _updateShown)
        {
            _updateShown = v;
            Changed(nameof(UpdateStatus));
            Changed(nameof(CanCheckUpdates));
            Changed(nameof(CanUpdate));
        }
    }

    public void OnDone() => _app.Switch(Screens.ScreenMode.GameStart, false);

    /// <summary>
    /// Fleet 3 with hull 1101 gives (3 - 1) * 1000 + 1101 = 3101, so "Combat:3101".
    /// </summary>
    private string Ship(int hull) =>
        "Combat:" + ((Fleet - 1) * 1000 + hull).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Writes a preference only when it changed, and raises its property with it.</summary>
    private void Keep(string name, int value, [System.Runtime.CompilerServices.CallerMemberName] string property = null!)
    {
        // An unchanged value neither writes the preferences nor raises a notification.
        if (_prefs.Get(name) == value) return;
        _prefs.Set(name, value, true);
        // property is filled with the calling member's name, so a setter that calls Keep raises
        // itself.
        Changed(property);
    }
}
