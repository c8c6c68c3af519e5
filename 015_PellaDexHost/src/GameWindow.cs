/*
 * Runs the game in an SDL window from start to exit. Run builds the window and screen from the
 * preferences the config file holds, shows the first-run import when the data is missing, and
 * loads the mods. It then wires the UiApp's host callbacks, such as loading or packing mods and
 * starting games, to the mod runtime and the updater. Each frame it drains SDL events through
 * Input, plays any scripted step, answers the requests app.Tick returns, pumps the sound and
 * presents the classic framebuffer with the canvas over it. Every normal exit goes through Close,
 * which saves the settings before SDL quits.
 */
using System.Runtime.InteropServices;
using PellaDex.Audio;
using PellaDex.Data.Import;
using PellaDex.Data.Png;
using PellaDex.Host.Setup;
using PellaDex.Host.Update;
using PellaDex.Modding;
using PellaDex.Render;
using PellaDex.Render.TrueColor;
using PellaDex.Sdl;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>The game in its window: SDL, the first-run import, the screens and the frame loop
/// that feeds them the player's input and answers what they ask of the host.</summary>
internal static class GameWindow
{
    public static int Run(HostOptions options, string folder, string data, string[] modsFolders)
    {
        // When initialisation fails, Fail puts SDL's own error into the message and the process
        // exits with 1.
        if (!Sdl.Sdl.Init(InitFlags.Video | InitFlags.Events))
            return Fail(Strings.SdlInitFailed);
        var config = Path.Combine(folder, ConfigFile.FileName);
        var early = ConfigFile.EarlyPreferences(config);
        // Takes a value read from the config before the full load, or the preference's default
        // when the file lacks it.
        int Early(string name) => early.GetValueOrDefault(name, Preferences.Defaults[name]);
        var flags = WindowFlags.Resizable | WindowFlags.HighPixelDensity | (Early(Preferences.Fullscreen) != 0 ? WindowFlags.Fullscreen : 0);
        // The window opens at the saved size when that is positive, and at 1280 by 960 otherwise.
        nint window = Sdl.Sdl.CreateWindow(Strings.WindowTitle, Early(Preferences.WindowWidth) is > 0 and var w ? w : 1280,
            Early(Preferences.WindowHeight) is > 0 and var h ? h : 960, flags);
        if (window == 0)
            return Fail(Strings.WindowFailed);
        // The position is only restored when a width was saved, since Close stores size and
        // position together.
        if (Early(Preferences.WindowWidth) > 0)
            Sdl.Sdl.SetWindowPosition(window, Early(Preferences.WindowX), Early(Preferences.WindowY));
        using var screen = Screen.Create(window, 640, 480);
        if (screen is null)
            return Fail(Strings.RendererFailed);
        screen.SetVSync(Early(Preferences.VSync) != 0);
        // Without the game's data the import screen comes first; quitting there closes the window.
        if (!Importer.IsImported(data)
            && (!FirstRun.Run(window, screen, data, options.Screenshot, options.ExitAfterMilliseconds) || !Importer.IsImported(data)))
            return 0;

        // The starting mod set is the one the config enables. The same list goes into
        // app.EnabledMods so the options screen can change it.
        var runtime = ModRuntime.Own(data, modsFolders, ConfigFile.EnabledMods(config));
        var app = new UiApp(runtime.Assets);
        app.EnabledMods.AddRange(ConfigFile.EnabledMods(config));
        ConfigFile.Load(config, data, app, Console.Error);
        // Options' full screen takes effect at once.
        app.Preferences.Changed += name => { if (name == Preferences.Fullscreen) Sdl.Sdl.SetWindowFullscreen(window, app.Preferences.Flag(name)); };
        // Gives the public lobby address, the LAN hosts and the release feed address, and writes
        // problems to the error console.
        var (lobby, lanHosts, feed) = GameConfig.Read(Path.Combine(folder, GameConfig.FileName), Console.Error);
        ReleaseFeed.Address = feed;
        app.PublicLobbyAddress = lobby;
        app.LanHosts.AddRange(lanHosts);
        app.CustomSpeciesStore = new SpeciesFile(Path.Combine(folder, SpeciesFile.FileName),
            runtime.Assets.Strings.Get(new(100, 3)), runtime.Assets.Strings.Get(new(85, 0)), Console.Error);
        AudioOutput? audio = null;
        // Without a sound device the game still runs: the failure is logged, and audio stays null,
        // which is checked before each use.
        try { audio = new AudioOutput(); }
        catch (InvalidOperationException error) { Console.Error.WriteLine(error.Message); }

        // The mods, the art, the sound and the saves all follow the mod set in use.
        void Use(ModRuntime next, string? set)
        {
            runtime = next;
            foreach (var problem in next.Problems)
                Console.Error.WriteLine(problem);
            // The assets are swapped only when the new runtime brought different ones.
            if (app.Assets != next.Assets)
                app.UseAssets(next.Assets);
            app.Sound = next.Mixer;
            app.Tables = () => next.Launcher.Tables;
            // Saves are read through the new launcher, so they follow the mod set in use.
            app.SaveGames = new SaveFolder(Path.Combine(folder, SaveFolder.FolderName), next.Launcher, Console.Error);
            app.ModFingerprint = next.Mods.Fingerprint;
            app.LoadedModSet = set;
            app.AvailableMods.Clear();
            // Lists every mod in the folders, enabled or not. Manifest errors go into a list that
            // is thrown away, since next.Problems already reports the loaded ones.
            app.AvailableMods.AddRange(ModCatalog.Find(modsFolders, [])
                .Select(m => new ModListing(m.Manifest.Id, m.Manifest.Name, m.Manifest.Version, m.Manifest.Description)));
        }
        Use(runtime, null);
        app.OwnModsLoaded();
        app.OfferFixes = true; // once the title screen is up, unless asked before
        // Unloads the current mods before loading others. A null set goes back to the player's
        // enabled mods and reports nothing missing. Otherwise the exact keys are loaded and those
        // not found are returned as text.
        app.LoadMods = set =>
        {
            runtime.Mods.Unload();
            if (set is null)
            {
                Use(ModRuntime.Own(data, modsFolders, app.EnabledMods), null);
                return [];
            }
            Use(ModRuntime.ForKeys(data, modsFolders, ModKey.ParseSet(set), out var missing), set);
            return missing.Select(k => k.ToString()).ToList();
        };
        app.PackMod = key => ModCatalog.Find(modsFolders, []).FirstOrDefault(m => m.Key.ToString() == key) is { } mod
            ? ModPackage.Pack(mod.Folder) : null!;
        // Unpacks into the own mods folder under a name made of id, version and hash. It is false
        // when the key does not parse.
        app.InstallMod = (key, bytes) => ModKey.Parse(key) is { } parsed
            && ModPackage.Unpack(bytes, Path.Combine(folder, Program.ModsFolderName, $"{parsed.Id}-{parsed.Version}-{parsed.Hash}"), parsed.Hash);

        using var updater = new Updater(AppContext.BaseDirectory);
        using var watch = WatchInstall(app.Updates);
        bool restartTried = false;
        // The check at start is silent; one the player asks for passes say: true.
        if (app.Preferences.Flag(Preferences.CheckUpdates))
            updater.Check(app.Preferences.Flag(Preferences.UpdatePreReleases), say: false);

        var pacer = new FramePacer(Sdl.Sdl.GetTicksNs, Sdl.Sdl.DelayPrecise);
        var canvas = new Canvas(640, 480);
        Framebuffer? frame = null;
        var script = new Queue<ScriptStep>(options.Script);
        // Ticks are in milliseconds, so the first scripted step waits half a second after the loop
        // starts.
        long nextStep = 500;
        Sdl.Sdl.StartTextInput(window);
        while (true)
        {
            long now = (long)Sdl.Sdl.GetTicks();
            // Every pending event is handled before the frame's tick. Input's false means the
            // window was closed.
            while (Sdl.Sdl.PollEvent(out var ev))
                if (!Input(app, screen, ev, now))
                    return Close(app, config, audio, window);
            // One scripted step every half second, so each screen has drawn before the next.
            if (now >= nextStep && script.TryDequeue(out var step))
            {
                nextStep = now + 500;
                if (step.Command is { } command)
                    app.Command(command);
                else
                {
                    // A step's point is on the classic screen; the forms get its middle on the canvas.
                    var classic = screen.Classic;
                    // This gives the canvas point at the middle of the classic pixel. With classic
                    // at X 0, Width 1280, ClassicWidth 640 and step.X 10, cx is 21 * 1280 / 1280 =
                    // 21, the middle of canvas pixels 20 and 21.
                    int cx = classic.X + (2 * step.X + 1) * classic.Width / (2 * app.ClassicWidth);
                    int cy = classic.Y + (2 * step.Y + 1) * classic.Height / (2 * app.ClassicHeight);
                    Move(app, cx, cy, step.X, step.Y, now);
                    // A step is a whole single left click: move, press, then release.
                    Press(app, cx, cy, step.X, step.Y, 1, false, now);
                    Release(app, cx, cy, step.X, step.Y);
                }
            }

            foreach (var request in app.Tick(now))
                switch (request.Kind)
                {
                    case HostRequestKind.Quit:
                        return Close(app, config, audio, window);
                    // With movies turned off this case does not match, and the request is dropped.
                    // A false from the player ends the game as a quit does.
                    case HostRequestKind.PlayMovie when !options.NoMovies && app.Preferences.Flag(Preferences.PlayMovies):
                        if (!MoviePlayer.Play(screen, Path.Combine(data, MovieImporter.MovieFolder, request.Movie!), runtime.Mixer, audio))
                            return Close(app, config, audio, window);
                        break;
                    case HostRequestKind.StartGame:
                        app.GameStarted(runtime.Launcher.Start(request.Choices!), now);
                        break;
                    case HostRequestKind.StartNetworkGame:
                        app.HostedGameReady(runtime.Launcher.StartNetwork(request.Network!), now);
                        break;
                    case HostRequestKind.CheckForUpdates:
                        updater.Check(app.Preferences.Flag(Preferences.UpdatePreReleases), say: true);
                        break;
                    case HostRequestKind.Update:
                        updater.Install();
                        break;
                    case HostRequestKind.CancelUpdate:
                        updater.Cancel();
                        break;
                    // When the restart cannot be started, the game keeps running.
                    case HostRequestKind.RestartForUpdate:
                        if (updater.Restart())
                            return Close(app, config, audio, window);
                        break;
                }
            // Once an update is in, the game restarts into it, as its dialog said it would.
            if (updater.Follow(app.Updates) && !restartTried)
            {
                restartTried = true;
                if (updater.Restart())
                    return Close(app, config, audio, window);
                app.Updates.Status = Strings.UpdateRestartYourself;
            }
            if (audio is not null)
                audio.Pump(runtime.Mixer);

            // The classic size and frame scale are worked out from the window's output size each
            // frame. The framebuffer is rebuilt only when one of them changed.
            var (width, height) = screen.OutputSize;
            app.FitWindow(width, height);
            screen.ClassicWidth = app.ClassicWidth;
            screen.ClassicHeight = app.ClassicHeight;
            if (frame is null || frame.Width != app.ClassicWidth || frame.Height != app.ClassicHeight || frame.Scale != app.FrameScale)
                frame = new Framebuffer(app.ClassicWidth, app.ClassicHeight, app.FrameScale);
            app.Draw(frame);
            canvas.Resize(width, height);
            app.DrawCanvas(canvas, screen.Classic);
            screen.Present(frame, app.Assets.Palette(app.PaletteIndex), canvas);

            // A bounded run ends at --exit-after-ms, or without it half a second after the last
            // scripted step of a screenshot run; the screenshot is the last frame.
            if (options.ExitAfterMilliseconds is { } end ? now >= end : options.Screenshot is not null && script.Count == 0 && now >= nextStep)
            {
                if (options.Screenshot is { } shot)
                {
                    using var stream = File.Create(shot);
                    // The screenshot is taken at the canvas size, with the classic image blended
                    // under it by ShotOf.
                    PngWriter.WriteRgba(stream, canvas.Width, canvas.Height, ShotOf(frame, app, canvas, screen));
                }
                return Close(app, config, audio, window);
            }
            // Waits out the rest of the frame and records its length for the UI.
            pacer.EndFrame(app.Preferences.Flag(Preferences.VSync));
            app.FrameMs = pacer.LastFrameMs;
        }
    }

    /// <summary>One SDL event to the screens: forms first on the canvas, then the classic
    /// image. False when the window is closed.</summary>
    static bool Input(UiApp app, Screen screen, Event ev, long now)
    {
        switch (ev.Type)
        {
            // Both a quit and a close request end the loop.
            case EventType.Quit:
            case EventType.WindowCloseRequested:
                return false;
            case EventType.MouseMotion:
            {
                // Each mouse event goes to the forms in canvas coordinates and to the classic
                // screen in its own pixels.
                var (cx, cy) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                var (x, y) = screen.ToScreen(ev.MouseX, ev.MouseY);
                Move(app, cx, cy, x, y, now);
                break;
            }
            case EventType.MouseButtonDown:
            {
                var (cx, cy) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                var (x, y) = screen.ToScreen(ev.MouseX, ev.MouseY);
                // Button 3 counts as the right button.
                Press(app, cx, cy, x, y, ev.MouseClicks, ev.MouseButton == 3, now);
                break;
            }
            case EventType.MouseButtonUp:
            {
                var (cx, cy) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                var (x, y) = screen.ToScreen(ev.MouseX, ev.MouseY);
                Release(app, cx, cy, x, y);
                break;
            }
            case EventType.MouseWheel:
                // Only the direction of the wheel is passed on.
                app.FormsWheel(ev.WheelY > 0 ? 1 : -1);
                break;
            case EventType.KeyDown:
                // A focused form keeps the keyboard; the game's own shortcuts wait until it lets go.
                if (!app.FormsHaveFocus && KeyMap.ToCommand(ev.Key, ev.KeyMod) is { } command)
                    app.Command(command);
                // The UI key is sent whether or not a shortcut command also fired.
                if (KeyMap.ToUiKey(ev.Key) is { } key)
                    app.Key(key, (ev.KeyMod & Sdl.Sdl.ModShift) != 0, now);
                break;
            case EventType.TextInput:
                app.Typed(Sdl.Sdl.TextOf(in ev), now);
                break;
        }
        return true;
    }

    /// <summary>The mouse at a canvas point and its classic pixel: the forms see it first, and
    /// while a form is up the classic screen under it gets no presses.</summary>
    static void Move(UiApp app, int cx, int cy, int x, int y, long now)
    {
        // The cursor counts as on the canvas when a form takes the move or any form is open. The
        // classic screen still gets every move.
        app.CursorOnCanvas = app.FormsMouseMove(cx, cy) || app.Forms.Top is not null;
        app.MouseMove(x, y, now);
    }

    static void Press(UiApp app, int cx, int cy, int x, int y, int clicks, bool right, long now)
    {
        // The classic screen gets a press only when no form took it and none is open. Release
        // follows the same rule.
        if (!app.FormsMouseDown(cx, cy, right) && app.Forms.Top is null)
            app.MouseDown(x, y, clicks, now, right);
    }

    static void Release(UiApp app, int cx, int cy, int x, int y)
    {
        if (!app.FormsMouseUp(cx, cy) && app.Forms.Top is null)
            app.MouseUp(x, y);
    }

    /// <summary>The frame as the window shows it: the classic image scaled into its place, the
    /// canvas over it.</summary>
    static byte[] ShotOf(Framebuffer frame, UiApp app, Canvas canvas, Screen screen)
    {
        var classic = screen.Classic;
        // The classic image is first turned into RGBA at its full pixel size through the current
        // palette.
        var image = new byte[frame.PixelWidth * frame.PixelHeight * 4];
        frame.ToRgba(app.Assets.Palette(app.PaletteIndex), image);
        var shot = new byte[canvas.Width * canvas.Height * 4];
        var over = MemoryMarshal.AsBytes(canvas.Pixels.AsSpan());
        for (int y = 0; y < canvas.Height; y++)
            for (int x = 0; x < canvas.Width; x++)
            {
                int at = (y * canvas.Width + x) * 4;
                // Nearest-pixel sampling. With classic.Width 1280 and PixelWidth 640, canvas x 100
                // at classic.X 0 reads pixel 50. Math.Max keeps an empty classic area from
                // dividing by zero.
                int fx = (x - classic.X) * frame.PixelWidth / Math.Max(1, classic.Width);
                int fy = (y - classic.Y) * frame.PixelHeight / Math.Max(1, classic.Height);
                // Points left of or above the classic area give negative fx or fy, so they are
                // ruled out here and blend over black.
                bool inside = x >= classic.X && y >= classic.Y && fx < frame.PixelWidth && fy < frame.PixelHeight;
                int alpha = over[at + 3];
                for (int c = 0; c < 3; c++)
                {
                    int under = inside ? image[(fy * frame.PixelWidth + fx) * 4 + c] : 0;
                    // Integer alpha blend: with alpha 128, over 200 and under 100 it gives (25600
                    // + 12700) / 255 = 150.
                    shot[at + c] = (byte)((over[at + c] * alpha + under * (255 - alpha)) / 255);
                }
                shot[at + 3] = 255;
            }
        return shot;
    }

    /// <summary>Watches the game's executable, so a copy installed over this one while it runs
    /// (a package update, say) is noticed and a restart offered.</summary>
    static FileSystemWatcher? WatchInstall(UpdateState updates)
    {
        try
        {
            // Watches only the program's own file name. A change or a new file sets
            // InstalledOutside.
            var watcher = new FileSystemWatcher(AppContext.BaseDirectory, Path.GetFileName(InstallFolder.Program(AppContext.BaseDirectory)));
            watcher.Changed += (_, _) => updates.InstalledOutside = true;
            watcher.Created += (_, _) => updates.InstalledOutside = true;
            watcher.EnableRaisingEvents = true;
            return watcher;
        }
        catch (Exception error) when (error is IOException or ArgumentException or PlatformNotSupportedException)
        {
            // A watcher that cannot be made is logged and dropped. Without it only the updater
            // notices updates.
            Console.Error.WriteLine(string.Format(Strings.InstallWatchFailed, error.Message));
            return null;
        }
    }

    /// <summary>Keeps the settings, with the window's size and place, lets the sound go and closes
    /// SDL.</summary>
    static int Close(UiApp app, string config, AudioOutput? audio, nint window)
    {
        // Full screen's size is the display's; the window's own is kept for when it leaves it.
        if ((Sdl.Sdl.GetWindowFlags(window) & (ulong)WindowFlags.Fullscreen) == 0
            && Sdl.Sdl.WindowSize(window) is var (w, h) && Sdl.Sdl.WindowPosition(window) is var (x, y))
            foreach (var (name, value) in new[] { (Preferences.WindowWidth, w), (Preferences.WindowHeight, h), (Preferences.WindowX, x), (Preferences.WindowY, y) })
                app.Preferences.Set(name, value, notify: false);
        // The settings are saved after the window's size and place are put into them, and before
        // the sound is released and SDL is closed.
        ConfigFile.Save(config, app);
        audio?.Dispose();
        Sdl.Sdl.Quit();
        return 0;
    }

    static int Fail(string message)
    {
        // The message is a format string whose argument is SDL's last error. It goes to the
        // console and to a message box, and the process exits with 1.
        var text = string.Format(message, Sdl.Sdl.GetError());
        Console.Error.WriteLine(text);
        Sdl.Sdl.ShowError(Strings.WindowTitle, text);
        return 1;
    }
}
