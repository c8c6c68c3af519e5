using System.Globalization;
using PellaDex.Data.Tables;
using PellaDex.Sim;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Setup;
using PellaDex.Ui.Screens;

namespace PellaDex.Ui;

/// <summary>
/// The game front end's whole state: the displayed screen, the popup on top of it, the active game and
/// the host requests waiting to be carried out. Everything here is portable: the host speaks to it only
/// through a framebuffer, UiKey presses and a millisecond clock.
/// </summary>
public sealed class UiApp
{
    /// <summary>The autosave slot.</summary>
    public const string AutoSaveName = "PaxAutoSaveGame";
    /// <summary>The quicksave slot.</summary>
    public const string QuickSaveName = "QuickSave";

    /// <summary>The size of the classic image, widened into the spare room of the output where the screen allows.</summary>
    public int ClassicWidth { get; private set; } = 640;
    public int ClassicHeight { get; private set; } = 480;
    /// <summary>Fits the classic image to the output: a whole-pixel scale, and a wider image where the screen has a wide layout.</summary>
    public void FitWindow(int outputWidth, int outputHeight)
    {
        int scale = Math.Min(outputWidth / 640, outputHeight / 480);
        // Below a whole 640x480 step the frame is still 1. With UpscaledArt the scale is rounded
        // down to an even number: 3 becomes 2 and 5 becomes 4.
        int frame = scale < 1 ? 1 : Preferences.Flag("UpscaledArt") && scale >= 2 ? scale / 2 * 2 : scale;
        var wide = scale >= 2 ? Current.WideAt : null;
        // Only a screen with a wide layout at a scale of 2 or more grows taller. For example, a
        // 1920x1080 output gives scale min(3, 2) = 2, so the height is max(480, 1080 / 2) = 540.
        int height = wide == null || wide.Rows.Count == 0 ? 480 : Math.Max(480, outputHeight / frame);
        // The width is capped at 21:9 of the height. At 1080 tall and frame 2 that cap is 540 * 21
        // / 9 = 1260, so the 1920 / 2 = 960 available is used in full.
        int maxWidth = wide == null ? 640 : Math.Clamp(outputWidth / frame, 640, Math.Max(640, height * 21 / 9));
        int step = Math.Max(1, wide?.WidthStep ?? 2);
        // The extra width is rounded down to a multiple of the layout's step. With step 2 and 961
        // available, the result is 640 + 320 = 960.
        int width = 640 + (maxWidth - 640) / step * step;
        // The open screen's own window is compared as well. A screen whose window does not carry
        // these extras is widened again even when the sizes themselves are unchanged.
        if (frame == FrameScale && width == ClassicWidth && height == ClassicHeight
            && Current.Window.Extra == width - 640 && Current.Window.ExtraHeight == height - 480)
            return;
        FrameScale = frame;
        ClassicWidth = width;
        ClassicHeight = height;
        Current.Widen(width - 640, height - 480);
    }
    public int FrameScale { get; private set; } = 1;

    public Preferences Preferences { get; } = new();
    /// <summary>The mods switched on, by id.</summary>
    public List<string> EnabledMods { get; } = [];
    /// <summary>The mod folders found on this device.</summary>
    public List<ModListing> AvailableMods { get; } = [];
    public string ModFingerprint { get; set; } = "";

    /// <summary>
    /// The battles whose start cue has played, so that each cue plays once and its end is noticed.
    /// </summary>
    readonly HashSet<PellaDex.Sim.Combat.Battle> _localBattles = [];
    readonly PellaDex.Forms.Drawing.WarpField _warp = new();
    /// <summary>The lobby a hub looks at, or a joiner names by address.</summary>
    public string LobbyAddress { get; set; } = "";
    public Forms.LobbyChoice LobbyChoice { get; set; } = PellaDex.Ui.Forms.LobbyChoice.Private;
    public List<string> LanHosts { get; } = [];
    /// <summary>What the LAN search asks besides the broadcasts: a lobby on this machine, which a
    /// broadcast misses where the machine has no network up.</summary>
    public List<System.Net.IPEndPoint> LanScanAlso { get; } = [new(System.Net.IPAddress.Loopback, PellaDex.Net.NetProtocol.DefaultLobbyPort)];
    public string PlayerName { get; set; } = "Commander";
    /// <summary>The player's own chat before the game begins.</summary>
    public List<string> LobbyChat { get; } = [];

    public ScreenMode Mode { get; private set; } = ScreenMode.GameStart;
    public MessageLog Log { get; } = new();
    internal Network.ModSync ModSync { get; } = new();
    public UpdateState Updates { get; } = new();
	readonly Queue<HostRequest> _requests = new();
    long _now;

    public UiApp(UiAssets assets)
    {
        Assets = assets;
        Forms = new PellaDex.Forms.FormHost(PellaDex.Ui.Forms.GameTheme.Build(assets));
        Preferences.Changed += PreferenceChanged;
        Current = new GameStartScreen(this);
        Assets.Cursor.Home = Assets.Cursor.Set;
    }

    /// <summary>How long the last canvas pass took.</summary>
    public double FrameMs { get; set; }
    /// <summary>The developer console, made the first time it is asked for.</summary>
    DevConsole _console;
    public DevConsole Console => _console ??= new DevConsole(this);

    /// <summary>
    /// The effects and voices: the real mixer where the host has one, silence elsewhere so every cue is
    /// safe to call unconditionally.
    /// </summary>
    public PellaDex.Audio.ISoundPlayer Sound
    {
        get => Assets.Sound;
        // A new player gets the current volumes and the screen's own track right away.
        set { Assets.Sound = value; ApplyVolumes(); RequestMusic(Mode); }
    }

    /// <summary>The volume sliders, out of 127 each, the MasterVolume one being the global level.</summary>
    public void ApplyVolumes()
    {
        int master = Math.Clamp(Preferences.Get("MasterVolume"), 0, 127);
        // Each slider is scaled by the master level: 100 with master 64 gives 6400 / 127 = 50.
        int Scaled(string name) => Math.Clamp(Preferences.Get(name), 0, 127) * master / 127;
        Sound.SetVolumes(Scaled("SoundFXVolume"), Scaled("VoiceVolume"), Scaled("RedbookVolume"));
    }

    /// <summary>Starts the screen's own track; a battle leaves the music to its own cues.</summary>
    void RequestMusic(ScreenMode mode)
    {
        // Combat gets no track here because its music follows FollowBattles.
        int? track = mode switch
        {
            ScreenMode.GameStart => 2,
            ScreenMode.LobbyConnect or ScreenMode.LobbyRooms or ScreenMode.LobbyRoom
                or ScreenMode.SpeciesSelection or ScreenMode.PlayerDesign or ScreenMode.GameSetup => 3,
            ScreenMode.Options or ScreenMode.Licenses => 2,
            ScreenMode.Combat => null, // The battle's own start-and-end cue, not this.
            _ => 14,
        };
        if (track != null) Sound.RequestMusic(track.Value);
    }

    /// <summary>Where the saved games are kept.</summary>
    public ISaveGames SaveGames { get; set; }
    /// <summary>Where the player's own species go, between runs; null keeps them in memory only.</summary>
    public ICustomSpecies CustomSpeciesStore { get; set; }

    /// <summary>
    /// The player's own species - loaded on first use, the store's own copies, capped at <see cref="MaxCustomSpecies"/>.
    /// </summary>
    public List<RaceTemplate> CustomSpecies => _customSpecies ??= [.. (CustomSpeciesStore?.Load() ?? []).Take(MaxCustomSpecies)];
    List<RaceTemplate> _customSpecies;
    /// <summary>
    /// Species past this count are not loaded from the store, and saving writes back only those
    /// loaded.
    /// </summary>
    public const int MaxCustomSpecies = 100;
    /// <summary>The tables a new game is built from.</summary>
    public Func<GameTables> Tables { get; set; }
    /// <summary>Saves the player's own species to the store.</summary>
    public void SaveCustomSpecies() => CustomSpeciesStore?.Save(CustomSpecies);
    /// <summary>The stock species, loaded the first time they are asked for.</summary>
    public IReadOnlyList<RaceTemplate> StockSpecies => _stockSpecies ??= Assets.LoadStockSpecies();
    IReadOnlyList<RaceTemplate> _stockSpecies;
    /// <summary>The window-manager dialogs drawn over the frame, topmost.</summary>
    public PellaDex.Forms.FormHost Forms { get; private set; }
    /// <summary>Whether the mouse is over the canvas the forms are drawn on.</summary>
    public bool CursorOnCanvas { get; set; }
    /// <summary>Where the mouse rests on the canvas.</summary>
    public (int X, int Y)? CanvasPointer { get; set; }
    /// <summary>
    /// The lobby the multiplayer menu joined, and the address of the public presence it joined it on: both
    /// outlive that screen.
    /// </summary>
    public PellaDex.Net.Lobby.LobbyClient Lobby { get; set; }
    public string PublicLobbyAddress { get; set; }
    public bool OpenMultiplayerMenu { get; set; }
    public string LobbyStatus { get; set; }

    public UiAssets Assets { get; private set; }

    /// <summary>The screen on display.</summary>
    public Screen Current { get; private set; }

    /// <summary>
    /// The window open over the screen. It answers the keyboard first, and the screen underneath is not
    /// given that key as well.
    /// </summary>
    public IPopup Popup { get; private set; }

    ViewWindow Input => Popup?.Window ?? Current.Window;
    /// <summary>The species a new player was set up as - kept while the player is designed.</summary>
    public RaceTemplate ChosenSpecies { get; set; }
    /// <summary>The species the designer is working on - a stock template, or the Copy of one.</summary>
    public RaceTemplate DesignTemplate { get; set; }
    /// <summary>The game in progress, once one has been started; null from the title screen.</summary>
    public GameSession Session { get; private set; }

    /// <summary>What the commander is told at the top of their screen: the newest line of <see cref="Log"/>.</summary>
    public string Notice => Log.Current?.Text ?? "";

    /// <summary>The screens reached by <see cref="UiApp.Switch"/>, first in, last out.</summary>
    public IReadOnlyList<ScreenMode> BackStack => _backStack;
    readonly List<ScreenMode> _backStack = [];

    /// <summary>Moves to another screen, remembering the one left only for <see cref="Back"/> to return to.</summary>
    public void Switch(ScreenMode mode, bool push = false)
    {
        // Unported modes and the mode already shown are ignored silently.
        if (mode == Mode || !Ported(mode))
            return;

        // Only screens after SectorDisplay in the enum's order are remembered, and never the same
        // screen twice in a row.
        if (push && (int)Mode > (int)ScreenMode.SectorDisplay)
        {
            if (Mode == ScreenMode.MainControl)
                _backStack.Clear(); // The step out of the main command screen starts a new chain.
            else if (_backStack.Count == 0 || _backStack[^1] != Mode)
                _backStack.Add(Mode);
        }
        // Read before Open, which overwrites Mode.
        bool optionsMods = Mode == ScreenMode.Options;
        Open(mode);
        if (optionsMods) ApplyOwnMods();
    }
    /// <summary>A game's own mods come off the screen: the next game is the player's own again.</summary>
    void ApplyOwnMods()
    {
        string setNow = string.Join(',', EnabledMods);
        // Reloads only outside a game, with no save's mod set in force, and only when the enabled
        // list has changed. The ids are joined in order, so the same mods in another order count
        // as a change.
        if (Session == null && LoadedModSet == null && LoadMods != null && setNow != _ownModsLoaded)
        {
            LoadMods(null);
            _ownModsLoaded = setNow;
        }
    }
    string _ownModsLoaded;
    /// <summary>
    /// What a saving will not load with: the mods it was played with that are missing or not turned on,
    /// and those turned on in another version than it was saved with.
    /// </summary>
    public (IReadOnlyList<string> Missing, IReadOnlyList<string> Changed) SaveMods(string name)
    {
        List<string> missing = [], changed = [];
        // The ids and the versions its mod files last loaded from - an old, id-only save reads with no version, and is not changed for having none.
        foreach (string saved in SaveGames?.ModsOf(name) ?? [])
        {
            int at = saved.LastIndexOf('@');
            string version = at >= 0 ? saved[(at + 1)..] : "", id = at >= 0 ? saved[..at] : saved;
            // Ids match ignoring case; versions must match exactly.
            var mod = AvailableMods.FirstOrDefault(m => m.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            bool on = EnabledMods.Any(e => e.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (mod == null) missing.Add($"{id} {version}: not in the mods folder");
            else if (!on) missing.Add($"{mod.Name} {version}: not turned on");
            else if (version.Length > 0 && mod.Version != version) changed.Add($"{mod.Name}: saved with {version}, {mod.Version} is turned on");
        }
        return (missing, changed);
    }
    /// <summary>Why a saving will not load with the mods the game is set up with, one reason a line; none is null.</summary>
    public string SaveWarning(string name)
    {
        var (missing, changed) = SaveMods(name);
        // Missing mods take precedence: when any are missing, the changed ones are not listed.
        return missing.Count > 0 ? string.Join('\n', ["Mods not loaded", .. missing, "Turn them on in Options, MODS, to load this game."])
            : changed.Count > 0 ? string.Join('\n', ["Mods changed since this save", .. changed]) : null;
    }
    /// <summary>A saving of mods not loaded is not loaded: it cannot be played with those rules, or on that map.</summary>
    public bool SaveBlocked(string name) => SaveMods(name).Missing.Count > 0;
    /// <summary>The set the game is actually running: what the next game's own mods are measured from.</summary>
    public void OwnModsLoaded() => _ownModsLoaded = string.Join(',', EnabledMods);

    Widgets.TopBarPane _topBar;
    /// <summary>Builds the screen for a mode, closing the one open and any popup over it.</summary>
    void Open(ScreenMode mode)
    {
        Current.Closed();
        Mode = mode;
        Popup = null;
        Assets.Cursor.Show(50);
        Assets.Cursor.Home = 50;
        Current = mode switch
        {
            ScreenMode.GameStart => new GameStartScreen(this),
            ScreenMode.Victory => new VictoryScreen(this),
            ScreenMode.SpeciesSelection => new SpeciesSelectionScreen(this),
            ScreenMode.PlayerDesign => new PlayerDesignScreen(this),
            ScreenMode.GameSetup => new GameSetupScreen(this),
            ScreenMode.MainControl => new MainControlScreen(this),
            ScreenMode.Research => new ResearchScreen(this),
            ScreenMode.PlanetarySurface => new PlanetarySurfaceScreen(this),
            ScreenMode.ShipDesign => new ShipDesignScreen(this),
            ScreenMode.DomesticPolicy => new DomesticPolicyScreen(this),
            ScreenMode.FleetCommand => new FleetCommandScreen(this),
            ScreenMode.ForeignAffairs => new ForeignAffairsScreen(this),
            ScreenMode.GameOptions => new GameOptionsScreen(this),
            ScreenMode.Combat => new CombatScreen(this),
            ScreenMode.Developer => new DeveloperScreen(this),
            ScreenMode.LobbyConnect => new Screens.Lobby.LobbyConnectScreen(this),
            ScreenMode.LobbyRooms => new Screens.Lobby.LobbyRoomsScreen(this),
            ScreenMode.LobbyRoom => new Screens.Lobby.LobbyRoomScreen(this),
            ScreenMode.Options => new OptionsScreen(this),
            ScreenMode.Licenses => new LicensesScreen(this),
            _ => new SectorDisplayScreen(this),
        };
        // Set after the new screen is built, so whatever cursor its constructor chose becomes the
        // one a closed popup returns to.
        Assets.Cursor.Home = Assets.Cursor.Set;
        RequestMusic(mode);
        // Cleared for screens without a bar, so opening a popup there does not touch the previous
        // screen's bar.
        _topBar = null;
        // Only screens after MainControl in the enum's order carry the top bar.
        if ((int)mode > (int)ScreenMode.MainControl)
        {
            _topBar = new Widgets.TopBarPane(this);
            Current.Window.AddOverlay(_topBar);
        }
    }
    /// <summary>Switches to another set of art, rebuilding the forms and the open screen with it.</summary>
    public void UseAssets(UiAssets assets)
    {
        Assets = assets;
        // The old host's scale is kept so the new forms draw at the same size until the next
        // canvas pass.
        Forms = new PellaDex.Forms.FormHost(PellaDex.Ui.Forms.GameTheme.Build(assets)) { Scale = Forms.Scale };
        // Rebuilds the open screen from scratch, and any popup over it is dropped.
        Open(Mode);
    }

    /// <summary>Switches to another set of mods (their ids); null is the game's own files as shipped.</summary>
    public Func<string, IReadOnlyList<string>> LoadMods { get; set; }
    /// <summary>The set of mods the game is running with, one word: a save made under another set is told so before it loads.</summary>
    public string LoadedModSet { get; set; }
    /// <summary>A mod as a zip, to send to the player's friends to install.</summary>
    public Func<string, byte[]> PackMod { get; set; }
    /// <summary>Installs a mod from a friend's file.</summary>
    public Func<string, byte[], bool> InstallMod { get; set; }

    /// <summary>Whether a screen has been ported; the rest cannot be opened.</summary>
    static bool Ported(ScreenMode mode) => (int)mode is >= 0 and <= 6 or >= 8 and <= 21;

    /// <summary>Returns to the screen a switch left, or to the main command screen from the top.</summary>
    public void Back()
    {
        var back = ScreenMode.MainControl;
        // Pops a whole run of the same mode at once and skips entries equal to the screen shown.
        // An empty stack falls back to the main command screen.
        while (_backStack.Count > 0)
        {
            back = _backStack[^1];
            while (_backStack.Count > 0 && _backStack[^1] == back) _backStack.RemoveAt(_backStack.Count - 1);
            if (back != Mode)
                break;
        }
        // Switched to without push, so the screen being left is not remembered again.
        Switch(back);
    }
    /// <summary>Leads the way back to the main command screen, from wherever this sits - not one screen back down a long chain.</summary>
    public void ToBridge()
    {
        // Cleared first, so no Back leads out of the main command screen afterwards.
        _backStack.Clear();
        Switch(ScreenMode.MainControl);
    }
    /// <summary>Queues a request for the host to carry out.</summary>
    internal void Request(HostRequest request) => _requests.Enqueue(request);

    /// <summary>Starts a new game, or one read back from a save.</summary>
    public void GameStarted(Game game, long now, SavedSession saved = null)
    {
        // Chosen fixes go only into a brand-new game. A save or a game already under way keeps its
        // own.
        if (saved == null && game.Tick == 0)
            game.Fixes = Preferences.ChosenFixes();
        Start(saved == null ? new GameSession(game, now) : new GameSession(saved, now), now);
    }

    /// <summary>
    /// Begins a network game with its own local player and a link to the others; a host's game runs on
    /// its server's clock.
    /// </summary>
    public void NetworkGameStarted(Game game, PellaDex.Sim.Players.Player local, Network.IGameLink link, long now) =>
        Start(new GameSession(game, now, local, (link as Network.HostLink)?.Server.Clock) { Link = link }, now);

    /// <summary>
    /// Starts the game a host's lobby is starting: a server for the game, with the relay of every ticket
    /// accepted on it, and the host as its first player.
    /// </summary>
    public void HostedGameReady(Game game, long now)
    {
        // Does nothing unless the lobby is in the middle of starting a game.
        if (Lobby?.Starting is not { } start)
            return;
        game.Fixes = Preferences.ChosenFixes();
        var server = new Net.Server.GameServer(game, new(now), 0);
        foreach (var ticket in start.Tickets)
            server.Accept(Lobby.OpenRelay(ticket, true));
        // The host is always player 0 of the game it starts.
        NetworkGameStarted(game, game.Players[0], new Network.HostLink(server), now);
    }

    void Start(GameSession session, long now)
	{
		Session = session;
		ChosenSpecies = null;
		DesignTemplate = null;
		_backStack.Clear();
		Log.ClearHistory(); // News of the old game, not of this one.
		_now = now;
		// Speeds run from 0 to 6. An out-of-range preference is clamped, not rejected.
		int speed = Math.Clamp(Preferences.Get("GameSpeed"), 0, 6);
		// Set before the speed, since whether a speed of zero pauses depends on this switch, and
		// PostSpeed reads it too.
		Session.Clock.ZeroPauses = Preferences.Flag("SpeedZeroPauses");
		Session.Clock.SetSpeed(speed);
		PostSpeed(speed);
		// This does nothing when Mode is already MainControl, which is why LoadGame resets Mode
		// before coming here.
		Switch(ScreenMode.MainControl);
	}

    /// <summary>A game is only read back with the mods it was played with.</summary>
    public bool LoadGame(string name, long now)
    {
        // Refused before anything is read, so a blocked save leaves the current game untouched.
        if (SaveMods(name).Missing is { Count: > 0 } missing)
        {
            Tell($"{name} cannot be loaded: it was played with mods that are not turned on ({string.Join(", ", missing)}).");
            return false;
        }
        var saved = SaveGames?.Load(name);
        if (saved == null)
            return false;
		Popup = null;
		// Switch ignores a move to the mode already shown. Without this reset, loading while on
		// the main command screen would leave the old game's screen up over the new session.
		Mode = ScreenMode.GameStart;
		GameStarted(saved.Game, now, saved);
		// Restored after the start, which builds a fresh session for the loaded game.
		Console.CheatsOn = saved.CheatsOn;
		Post($"Loaded game {name} successfully.");
		return true;
	}
    /// <summary>Writes the game in progress to a slot. Refused midway through a battle.</summary>
    public bool SaveGame(string name) => Session is { Game.InCombat: false } session && name.Length > 0
        && SaveGames?.Save(name, session.Snapshot(Console.CheatsOn)) == true;
    /// <summary>Leaves the game in progress for the title screen.</summary>
    public void NewGame()
    {
        // Cleared before the switch, so the title screen finds no game in progress.
        Session = null;
        _backStack.Clear();
		Log.ClearHistory();
		Switch(ScreenMode.GameStart);
    }
    /// <summary>
    /// Ends the game: plays the closing credits, autosaves a game in progress if asked to and has the host quit.
    /// </summary>
    public void QuitGame()
    {
        // Requests reach the host in the order queued, so the credits are asked for before the
        // quit.
        Request(new(HostRequestKind.PlayMovie, "Pax2Credits.mp4"));
        if (Session != null && Preferences.Flag("AutoSaveGame"))
            SaveGame(AutoSaveName);
        // The screen is told it is closing but stays as Current until the host quits.
        Current.Closed();
        Request(new(HostRequestKind.Quit));
    }
    public int PaletteIndex => Current.Window.PaletteIndex;

    /// <summary>UiKey's cursor and editing keys keep their names in the form keys, so one keymap serves both.</summary>
    internal static PellaDex.Forms.Input.FormKey? ToFormKey(UiKey key) => key switch
    {
        UiKey.Left => PellaDex.Forms.Input.FormKey.Left, UiKey.Right => PellaDex.Forms.Input.FormKey.Right,
        UiKey.Up => PellaDex.Forms.Input.FormKey.Up, UiKey.Down => PellaDex.Forms.Input.FormKey.Down,
        UiKey.Home => PellaDex.Forms.Input.FormKey.Home, UiKey.End => PellaDex.Forms.Input.FormKey.End,
        UiKey.Backspace => PellaDex.Forms.Input.FormKey.Backspace, UiKey.Delete => PellaDex.Forms.Input.FormKey.Delete,
        UiKey.Return => PellaDex.Forms.Input.FormKey.Return,
        UiKey.Tab => PellaDex.Forms.Input.FormKey.Tab, UiKey.Escape => PellaDex.Forms.Input.FormKey.Escape,
        _ => null,
    };

    /// <summary>
    /// The help text under the pointer, drawn after the frame over everything once the pointer has rested
    /// a while, and only while no popup or form is open.
    /// </summary>
    void DrawTooltip(PellaDex.Render.TrueColor.Canvas canvas)
    {
        // Both pointers are needed: the classic one finds the tip, and the canvas one places it.
        if (Pointer is not var (x, y) || CanvasPointer is not var (cx, cy))
            return;
        if (Popup == null && Forms.Top == null && _now - _restingSince >= TooltipDelay)
        {
            // An empty tip counts as none.
            string text = Current.TooltipAt(x, y) ?? SaveWarningAt(x, y); // A control's own tip before a save's warning.
            if (text is { Length: > 0 })
                Forms.DrawTip(canvas, text, cx, cy);
        }
    }
    const int TooltipDelay = 600;
    /// <summary>Since when the pointer rests where it is: a tip waits this out.</summary>
    long _restingSince;
    const int WarningSize = 12;
    /// <summary>
    /// The save rows carrying a warning, with where the warning icon sits beside each.
    /// </summary>
    IEnumerable<(Widgets.SaveRow Row, int X, int Y)> SaveWarnings()
    {
        if (Current is FormScreen)
            yield break;
        if (Popup != null)
            yield break;
        foreach (var list in Descendants(Current.Window.Root).OfType<Widgets.ListBoxPane>().Where(l => l.Shown && !l.Horizontal))
            foreach ((var row, int dx, int y) in list.VisibleRows())
            {
                // Centred in the row; a 20-pixel row puts the icon 4 pixels down.
                int iconY = y + (row.Height - WarningSize) / 2; // the icon sits at the middle of the row
                // Only icons lying wholly inside the list's visible height are drawn or hit, 2
                // pixels in from the list's right edge.
                if (row is Widgets.SaveRow { Warning: not null } save && iconY >= list.Top && iconY + WarningSize <= list.Top + list.Height) yield return (save, dx + list.Width - WarningSize - 2, iconY);
            }
    }
    /// <summary>
    /// Depth-first, each pane before its own children.
    /// </summary>
    static IEnumerable<Widgets.Pane> Descendants(Widgets.Pane pane) => pane.Children.SelectMany(c => Descendants(c).Prepend(c));
    /// <summary>The warning icon beside every game whose mods are not all loaded, scaled with the classic image.</summary>
    void DrawSaveWarnings(PellaDex.Render.TrueColor.Canvas canvas, PellaDex.Render.ClassicPlacement classic)
    {
        foreach ((var row, int ix, int iy) in SaveWarnings())
        {
            // Classic coordinates scaled to the canvas. With a 640-wide classic image drawn 1280
            // wide, x 100 lands 200 past classic.X and the icon is 24 across.
            int x = classic.X + ix * classic.Width / ClassicWidth, y = classic.Y + iy * classic.Height / ClassicHeight;
            WarningIcon.Draw(canvas, x, y, WarningSize * classic.Width / ClassicWidth);
        }
    }
    /// <summary>The tip for a pointer over a warning: the save's own warning.</summary>
    internal string SaveWarningAt(int x, int y) => SaveWarnings().FirstOrDefault(w =>
        x >= w.X - 2 && x <= w.X + WarningSize + 2 && y >= w.Y - 2 && y <= w.Y + WarningSize + 2).Row?.Warning;
    public void DrawCanvas(PellaDex.Render.TrueColor.Canvas canvas, PellaDex.Render.ClassicPlacement classic)
    {
        // Cleared on every pass, so nothing of the last frame remains.
        canvas.Clear(PellaDex.Render.TrueColor.Color.Transparent);
        // Set before anything is drawn, since the forms, tips and cursor below all draw at this
        // scale.
        Forms.Scale = classic.Scale;
        // Form screens fill the canvas themselves and get no bars.
        if (Current is not FormScreen)
            DrawSideBars(canvas, classic);
        DrawSaveWarnings(canvas, classic); // Over the fields, and before the forms and their tips.
        Forms.Draw(canvas);              // Above the backdrop, beneath the game's own pointer.
        DrawTooltip(canvas);
        // The game's cursor is drawn here only over the canvas; Draw handles it elsewhere.
        if (CursorOnCanvas && CanvasPointer is var (cx, cy))
            Assets.Cursor.Draw(canvas, Assets, Assets.Palette(PaletteIndex), cx, cy, classic.Scale, _now);
    }
    /// <summary>
    /// Fills the bars around the classic image with the theme's moving stars or its tiled backdrop, and
    /// frames the image when it does not fill the canvas.
    /// </summary>
    void DrawSideBars(PellaDex.Render.TrueColor.Canvas canvas, PellaDex.Render.ClassicPlacement classic)
    {
        // Left and right bars span the full height; top and bottom cover only the image's width,
        // so no corner is filled twice.
        var bars = new[]
        {
            (0, 0, classic.X, canvas.Height),
            (classic.X + classic.Width, 0, canvas.Width - classic.X - classic.Width, canvas.Height),
            (classic.X, 0, classic.Width, classic.Y),
            (classic.X, classic.Y + classic.Height, classic.Width, canvas.Height - classic.Y - classic.Height),
        };
        foreach (var (x, y, w, h) in bars)
            if (w > 0 && h > 0)
            {
                // The stars and tiles are laid out over the whole canvas and clipped to the bar,
                // so the pattern stays continuous from one bar to the next.
                canvas.PushClip(x, y, w, h);
                var theme = Forms.Theme;
                canvas.FillRect(x, y, w, h, PellaDex.Render.TrueColor.Color.Black);
                if (theme.Warp != null)
                    theme.Warp.Draw(canvas, 0, 0, canvas.Width, canvas.Height, _now, classic.Scale);
                else if (theme.Backdrop is { } art)
                    for (int ty = 0; ty < canvas.Height; ty += art.Height)
                        for (int tx = 0; tx < canvas.Width; tx += art.Width)
                            canvas.DrawImage(art, tx, ty);
                canvas.PopClip();
            }
        // Framed only when the image sits inset. The frame is one scaled pixel thick, drawn just
        // outside the image.
        if (Forms.Theme.PanelFrame is { } frame && (classic.X > 0 || classic.Y > 0))
        {
            int t = classic.Scale;
            canvas.DrawRect(classic.X - t, classic.Y - t, classic.Width + 2 * t, classic.Height + 2 * t, frame, t);
        }
    }
    /// <summary>Whether a dialog-manager form has the keyboard: the host must not read such keys as game ones.</summary>
    public bool FormsHaveFocus => Forms.Top?.Focused != null;
    public bool FormsMouseMove(int x, int y) { CanvasPointer = (x, y); return Forms.MouseMove(x, y); }
    public bool FormsMouseDown(int x, int y, bool right) => Forms.MouseDown(x, y, right);
    public bool FormsMouseUp(int x, int y) => Forms.MouseUp(x, y);
    public bool FormsWheel(int delta) => Forms.Wheel(delta);

    /// <summary>
    /// The mouse on the classic screen: it reaches the popup if one is open, else the open screen.
    /// </summary>
    public void MouseDown(int x, int y, int clicks, long now, bool right = false)
    {
        Pointer = (x, y);
        Input.MouseDown(x, y, clicks, now, right);
    }
    public void MouseMove(int x, int y, long now)
    {
        // Only real movement restarts the wait, so repeated moves to the same spot do not hold a
        // tip back.
        if (Pointer != (x, y))
            _restingSince = now; // a tip waits on the resting pointer
        Pointer = (x, y);
        Input.MouseMove(x, y, now);
    }
    public void MouseUp(int x, int y)
    {
        Pointer = (x, y);
        Input.MouseUp(x, y);
    }
    public (int X, int Y)? Pointer { get; set; }

    Forms.ChatBar _chat;
    public void Key(UiKey key, bool shift, long now)
    {
        // The open console has the keyboard first, then a focused dialog-manager form.
        if (Console.Open) { Console.Key(key); return; }
        // Escape closes the chat bar only while it is the topmost form.
        if (_chat is { } chat && Forms.Top == chat.Form && key == UiKey.Escape) { chat.Close(); _chat = null; return; }
        if (Forms.Top is { } && ToFormKey(key) is { } formKey && Forms.Key(formKey, shift))
            return;
        // Return opens chat only in a network game, from the main command screen onward, with
        // nothing open and no field on the screen holding focus.
        if (key == UiKey.Return && Session?.Link != null && Forms.Top == null && Popup == null && Mode >= ScreenMode.MainControl && !Current.Window.HasFocus)
        { _chat = PellaDex.Ui.Forms.ChatBar.Open(this); return; }
        var popup = Popup;
        // A popup that answers a key is closed, but only if it is still the one open.
        if (popup != null) { if (popup.Key(key)) ClosePopup(popup); return; }
        Current.Window.Key(key, shift, now);
    }
    /// <summary>A dialog manager form's text takes the host's typed text before the game's word buttons.</summary>
    public void Typed(string text, long now)
    {
        if (Console.Open) { foreach (char ch in text) Console.Typed(ch); return; }
        if (Forms.Top?.Focused != null) { foreach (char ch in text) Forms.Text(ch); return; }
        // Whatever Input resolves to at this moment: the popup's window if one is open, else the
        // screen's.
        Input.Typed(text, now);
    }

    public void Confirm(string question, Action onYes, Action onNo = null)
    {
        Open(new ConfirmPopup(Assets, PaletteIndex, question, onYes, ClassicWidth, ClassicHeight, onNo));
    }
    /// <summary>Tells the player something, with a single OKAY button.</summary>
    public void Tell(string text)
    {
        Open(ConfirmPopup.Notice(Assets, PaletteIndex, text, ClassicWidth, ClassicHeight));
    }
    public void Open(IPopup popup)
    {
        // Opening a popup closes the top bar's history flyout.
        _topBar?.CloseHistory(); // Only one flyout at a time.
        Popup = popup;
    }

    void ClosePopup()
    {
        Popup = null;
        // The cursor goes back to the one the screen set when it opened.
        Assets.Cursor.Show(Assets.Cursor.Home);
    }
    /// <summary>Close exactly this popup: one opening in reply to another may have replaced it by then.</summary>
    void ClosePopup(IPopup answered)
    {
        if (Popup == answered)
            ClosePopup();
    }

    /// <summary>
    /// A player command arrived from the F-keys, the command palette or the mouse.
    /// </summary>
    public void Command(UiCommand command)
    {
        // The console toggle is always honoured. While the console is open, only GameOptions gets
        // through, and it just closes the console.
        if (command == UiCommand.Console) { Console.Toggle(); return; }
        if (Console.Open) { if (command == UiCommand.GameOptions) Console.Close(); return; }

        // Quitting and loading work even with no game in progress, but not while a popup is open.
        bool atGate = Popup == null && command is UiCommand.NewGame or UiCommand.Quit or UiCommand.QuickLoad or UiCommand.LoadAutoSave;
        if (atGate)
        {
            switch (command)
            {
                case UiCommand.Quit: QuitGame(); break;
                case UiCommand.QuickLoad or UiCommand.LoadAutoSave:
                    LoadGame(command == UiCommand.QuickLoad ? QuickSaveName : AutoSaveName, _now); break;
                case UiCommand.NewGame: if (Session != null) NewGame(); break;
            }
            return;
        }
        var session = Session;
        // Game commands need a session and a screen from MainControl onward. Under a popup only
        // the speed and pause keys pass.
        if (session == null || (int)Mode < (int)ScreenMode.MainControl
            || (Popup != null && command is not (UiCommand.SpeedUp or UiCommand.SlowDown or UiCommand.Pause)))
            return;
        switch (command)
        {
            case UiCommand.Bridge:
                Switch(ScreenMode.MainControl, true);
                break;
            case UiCommand.QuickSave:
                if (SaveGame(QuickSaveName))
                    Post($"The game was saved as {QuickSaveName}.");
                break;
            case UiCommand.SectorDisplay: Switch(ScreenMode.SectorDisplay, true); break;
            case UiCommand.Research: Switch(ScreenMode.Research, true); break;
            case UiCommand.FleetCommand: Switch(ScreenMode.FleetCommand, true); break;
            case UiCommand.DomesticPolicy: Switch(ScreenMode.DomesticPolicy, true); break;
            case UiCommand.ForeignAffairs: Switch(ScreenMode.ForeignAffairs, true); break;
            case UiCommand.ShipDesign: Switch(ScreenMode.ShipDesign, true); break;
            case UiCommand.PlanetarySurface: Switch(ScreenMode.PlanetarySurface, true); break;
            case UiCommand.Mode20: Switch(ScreenMode.Combat, true); break;
            case UiCommand.GameOptions: Switch(ScreenMode.GameOptions, true); break;
            case UiCommand.SpeedUp or UiCommand.SlowDown or UiCommand.Pause:
                // In a network game the speed belongs to the link, so these keys do nothing
                // locally.
                if (session.Link == null)
                {
                    if (command == UiCommand.Pause) // Toggling: the timer keeps the speed it had.
                    {
                        session.Clock.Paused = !session.Clock.Paused;
                        Post(Assets.Strings.Get(new(75, session.Clock.Paused ? 17 : 18)));
                    }
                    else
                    {
                        // One step at a time, held within 0 to 6.
                        int to = Math.Clamp(session.Clock.Speed + (command == UiCommand.SpeedUp ? 1 : -1), 0, 6);
                        // Not saved: a speed changed from the keys lasts only this run.
                        Preferences.Set("GameSpeed", to, notify: false);
                        session.Clock.SetSpeed(to);
                        PostSpeed(to);
                    }
                }
                break;
        }
    }

    void PreferenceChanged(string name)
    {
        if (name is "SoundFXVolume" or "VoiceVolume" or "RedbookVolume" or "MasterVolume")
            ApplyVolumes();
        if (name == "SpeedZeroPauses" && Session is { } speeding)
            speeding.Clock.ZeroPauses = Preferences.Flag(name); // The switch takes effect on the timer at once.
        if (name == "GameSpeed" && Session is { } changing)
        {
            int to = Math.Clamp(Preferences.Get(name), 0, 6);
            // A host setting the speed to zero, where zero pauses, asks the other players to agree to the pause.
            if (to == 0 && changing.Clock.ZeroPauses && changing.Link is Network.HostLink host && changing.Clock.Speed != 0)
            {
                host.Server.RequestPause();
                if (host.Server.Voting)
                    Post("Asking the other players to pause the game...");
                else
                    PostSpeed(changing.Clock.Speed);
                // The clock is left alone until the vote settles.
                return;
            }
            changing.Clock.SetSpeed(to);
            PostSpeed(to);
        }
    }
    void PostSpeed(int speed) => Post(speed != 0 || Session?.Clock.ZeroPauses != true
        ? $"{Assets.Strings.Get(new(71, 0))}{speed.ToString(CultureInfo.InvariantCulture)}"
        : Assets.Strings.Get(new(75, 17))); // Zero, where it pauses the game, is announced as the pause.

    void TakeChat()
    {
        if (Session is not { Link: { } link } session)
            return;
        foreach ((int player, string text) in link.TakeChat()) // each line, scrolled into the message area
            Log.Add(new UiNotice((player >= 0 && player < session.Game.Players.Count ? session.Game.Players[player].Name : "Server") + ": " + text, 0, false, null), _now);
        foreach (var news in link.TakeNews())
            switch (news.Kind)
            {
                // The speed announced over the link goes through the preference, and so reaches
                // the clock through PreferenceChanged when that event fires.
                case Net.Messages.SessionNews.SpeedChanged: Preferences.Set("GameSpeed", Math.Clamp(news.Value, 0, 6), notify: true); break;
                // Requests naming no known player are ignored.
                case Net.Messages.SessionNews.PauseVoteOpened when news.Player >= 0 && news.Player < session.Game.Players.Count:
                    Confirm($"{session.Game.Players[news.Player].Name} asks to pause the game. Do you agree?",
                        () => link.VotePause(true), () => link.VotePause(false));
                    break;
                case Net.Messages.SessionNews.PauseVoteClosed:
                    Post(news.Value == 1 ? Assets.Strings.Get(new(75, 17))
                        : "The game goes on: not everyone agreed to pause.");
                    // After a refused vote, the host's preference goes back to the speed kept,
                    // unsaved.
                    if (news.Value == 0 && link.IsHost) Preferences.Set("GameSpeed", session.Clock.Speed, notify: false); // The slider shows the speed kept.
                    break;
                // The value is held to 1 through 3 before it picks the line.
                case Net.Messages.SessionNews.PlayerLeft when news.Player >= 0 && news.Player < session.Game.Players.Count: Post(session.Game.Players[news.Player].Name + Assets.Strings.Get(new(86, Math.Clamp(news.Value, 1, 3)))); break;
            }
    }

    public void Post(string text) => Log.Add(new UiNotice(text, 0, true, null), _now);
    /// <summary>
    /// This is an iterator, so none of this body runs until the host enumerates the result, and the
    /// steps after each yield run only as enumeration goes on. The host must walk the whole
    /// sequence every frame or the game does not advance.
    /// </summary>
    public IEnumerable<HostRequest> Tick(long now)
    {
        _now = now;
        Forms.Theme.Warp = Preferences.Flag("MovingStars") ? _warp : null;
        // StarSpeed 50 gives 0.0125, 100 gives 0.025, and 0 stops the stars.
        _warp.Speed = 0.0125f * Math.Clamp(Preferences.Get("StarSpeed"), 0, 100) / 50;
        // The text face and outline are stored as TextMode's and TextOutline's values in order.
        Assets.Fonts.Settings.Mode = (PellaDex.Render.TextMode)Math.Clamp(Preferences.Get("TextFont"), 0, 2);
        Assets.Fonts.Settings.Outline = (PellaDex.Render.TextOutline)Math.Clamp(Preferences.Get("TextOutline"), 0, 2);
        Forms.Tick(now);
        TakeChat();
        var events = Session?.Tick(now);
        if (events is { } settle) GameEvents(settle);
        // Runs after the session's step so that a battle begun in this step gets its cue in the
        // same tick.
        FollowBattles();
		TakeNotices(now);                  // Both the step's and a popup's own answers to something happening.
		Log.Tick(now);
        // A pane's own message can close the window it came from and even build a new one over it,
        // which must not be closed again over the screen that replaced it.
        if (Popup is { } before)
        {
            before.Window.Tick(now);
            // Copied first, because handling a message may open or replace windows. After the
            // popup closes, its remaining messages are not handled.
            foreach (var message in before.Window.TakeMessages().ToList())
                if (before.Handle(message)) { ClosePopup(before); break; }
        }
        var screen = Current;
        screen.Window.Tick(now);
        foreach (var message in screen.Window.TakeMessages().ToList())
        {
            // A message that switched screens ends the loop, and the rest of the old screen's
            // messages are dropped rather than handled against a screen that is no longer shown.
            if (Current != screen) break;
            screen.Handle(message, now);
        }
        TakeNotices(now);                  // A screen's own message can leave a notice too, in this same turn.
        // Ticks the screen shown now, which may be one a message just opened.
        Current.Tick(now);
        FollowUpdates();
        ModSync.Tick(this);
        while (_requests.TryDequeue(out var request))
            yield return request;
    }

    /// <summary>Whether to offer the fix packs once the title screen is up.</summary>
    public bool OfferFixes { get; set; }
    /// <summary>
    /// Starts downloading the update already seen, and shows its progress. Nothing is downloaded until
    /// asked: the files are tens of megabytes.
    /// </summary>
    public void StartUpdate()
    {
        // Only one download at a time, and only of an update already seen.
        if (Updates.Available == null || Updates.Busy)
            return;
        Updates.Busy = true;
        Updates.Status = $"Getting PellaDex {Updates.Available}...";
        Request(new(HostRequestKind.Update));
        // An update dialog already open is reused rather than stacked.
        if (_updateDialog is not { IsOpen: true })
            _updateDialog = PellaDex.Ui.Forms.UpdateDialog.Working(this);
    }
    /// <summary>
    /// Offers the fix packs from the title screen, once nothing else is open over it.
    /// </summary>
    void FollowFixesQuestion()
    {
        if (!OfferFixes || Preferences.Flag("AskedFixes") || Current is not GameStartScreen || Popup != null || Forms.Top != null)
            return;
        // Asked once: the dialog is not offered again until OfferFixes is set anew.
        OfferFixes = false;
        PellaDex.Ui.Forms.FixesDialog.Show(this);
    }
    Forms.UpdateDialog _updateDialog;
    void FollowUpdates()
    {
        FollowFixesQuestion();
        if (_updateDialog is { IsOpen: true } open)
        {
            open.Follow();
            // While one is open, neither the restart offer nor a new update offer can appear.
            return; // Nothing opens over an open one.
        }
        _updateDialog = null;
        // The restart offer comes before the update offer, and each is made at most once, from a
        // bare title screen.
        if (Updates is { InstalledOutside: true, RestartOffered: false } && Current is GameStartScreen && Popup == null && Forms.Top == null)
        { Updates.RestartOffered = true; _updateDialog = PellaDex.Ui.Forms.UpdateDialog.RestartOffer(this); return; }
        if (Updates is { Available: not null, Offered: false, Busy: false } && Current is GameStartScreen && Popup == null && Forms.Top == null)
        {
            Updates.Offered = true;
            _updateDialog = PellaDex.Ui.Forms.UpdateDialog.Offer(this);
        }
    }

	/// <summary>
	/// Posts what the game just flagged, with its voice, and plays the first contact movie.
	/// </summary>
	void TakeNotices(long now)
	{
		if (Session == null)
			return;
		foreach (var notice in Session.TakeNotices())
		{
            Log.Add(NoticeText.Make(this, Session, notice), now);
			if (NoticeVoice(notice.Kind) is { } clip) Sound.Play(clip, false);
			if (notice.Kind == NoticeKind.FirstContact)
				Request(new(HostRequestKind.PlayMovie, "First Contact.mp4"));
		}
	}
    /// <summary>
    /// The voice a notice is announced with, whichever screen is up. The rest have no voice.
    /// </summary>
    static int? NoticeVoice(NoticeKind kind) => kind switch
    {
        NoticeKind.NewContact => 36500, NoticeKind.AllyAttacked => 36700,
        NoticeKind.EnemyTerritory => 37900, NoticeKind.Pirates => 38200,
        NoticeKind.Charm => 38100, NoticeKind.HuntNeutral => 38300,
        NoticeKind.HuntFriend => 38400, NoticeKind.KillTrade => 38600,
        NoticeKind.WarDeclared => 38500, _ => null,
    };

    /// <summary>
    /// A battle's start and end cues for the local player: the attack sound and battle music as one they
    /// command begins, and the music ended as it is over.
    /// </summary>
    void FollowBattles()
    {
        var battles = Session?.Game.Battles ?? [];
        int local = Session?.Local.Index ?? -1;
        foreach (var battle in battles)
            if (local >= 0 && battle.Commanders[local] != null && _localBattles.Add(battle)) { Sound.Play(33500, false); Sound.BattleMusic(true); }
        // Each tracked battle that has ended ends the battle music once.
        foreach (var left in _localBattles.Where(b => !battles.Contains(b)).ToList()) { _localBattles.Remove(left); Sound.BattleMusic(false); }
    }

    /// <summary>
    /// What happened in the step just taken: the turn's voice, the autosave, and the movies of the game's end
    /// or of another player's elimination.
    /// </summary>
    internal void GameEvents(PellaDex.Sim.StepEvents events)
	{
        if (((int)events & (int)StepEvents.HistoryRecorded) != 0) // a year turned: its history is in
		    Sound.Play(38000, false);
        if (((int)events & (int)StepEvents.Autosave) != 0 && Preferences.Flag("AutoSaveGame"))
        {
            SaveGame(AutoSaveName);
        }
        // Victory and defeat take precedence over another player's elimination.
        if (((StepEvents.Victory | StepEvents.Defeat) & events) != 0)
        {
            // The victory screen opens before its movie is requested.
            Switch(ScreenMode.Victory);                  // Name and message first.
            Request(new(HostRequestKind.PlayMovie, ((StepEvents.Victory & events) != 0) ? "PlayerVictory.mp4" : "DefeatMovie.mp4"));
        }
        else if ((StepEvents.PlayerEliminated & events) != 0)
            Request(new(HostRequestKind.PlayMovie, "OtherPlayerElim.mp4"));
    }
    public void Draw(PellaDex.Render.Framebuffer target)
    {
        Current.Window.Draw(target);
        Popup?.Window.Draw(target);
        Console.Draw(target, Assets);
        // Over the canvas, the cursor is drawn by DrawCanvas instead.
        if (Pointer is var (mx, my) && !CursorOnCanvas) // the pointer over the open window
            Assets.Cursor.Draw(target, Assets, mx, my, _now);
    }
}
