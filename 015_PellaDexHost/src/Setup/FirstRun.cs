using PellaDex.Data.Art;
using PellaDex.Data.Import;
using PellaDex.Data.Install;
using PellaDex.Data.Png;
using PellaDex.Render;
using PellaDex.Render.Fonts;
using PellaDex.Render.TrueColor;
using PellaDex.Sdl;
using PellaDex.Ui;
using PellaDex.Ui.Setup;
using System.Runtime.InteropServices;

namespace PellaDex.Host.Setup;

/// <summary>
/// The first-run screen: the window, the font, the folder dialog, and the loop
/// that has to keep drawing while the import is still running.
/// </summary>
internal static class FirstRun
{
    private const string FontsFolder = "fonts";
    private const string ToolsFolder = "tools";   // where ffmpeg is looked for

    // Milliseconds after start at which the screenshot is taken.
    private const long ScreenshotAt = 1000;

    /// <summary>
    /// False if the window should be closed rather than opened: the user quit
    /// instead of importing.
    /// With a screenshot path the page is saved as a PNG instead of staying open, for checking the layout.
    /// </summary>
    public static bool Run(nint window, Screen screen, string dataFolder, string? screenshot = null, long? exitAfter = null)
    {
        var fonts = Path.Combine(AppContext.BaseDirectory, FontsFolder);
        var installs = InstallFinder.Find();
        // The downloaded Galaxy stub is only looked for when no installed copy was found.
        var galaxyStub = installs.Count == 0 && InstallFinder.GalaxyStubDownloaded();

        var model = new SetupModel(installs,
            (source, progress, log) => Import(source, dataFolder, fonts, progress, log),
            galaxyStub);

        var app = new SetupApp(ModernFont.Load(fonts), model);

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        model.FolderWanted += () => Sdl.Sdl.ShowOpenFolderDialog(window, home);
        model.InstallerWanted += () => Sdl.Sdl.ShowOpenFileDialog(window, "GOG installer", "exe", home);

        var framebuffer = new Framebuffer(640, 480, 1);
        var palette = new Palette(new Rgb[256]);

        // Drawn on a true-colour canvas.
        var canvas = new Canvas(640, 480);

        // Without this, typed characters never arrive as text input events.
        Sdl.Sdl.StartTextInput(window);

        var ev = new Event();
        var dialog = 0;
        string? picked = null;
        var accepted = false;
        while (!model.Done)
        {
            // Milliseconds since SDL started; ScreenshotAt and exitAfter are compared on this same
            // clock.
            var now = (long)Sdl.Sdl.GetTicks();

            while (Sdl.Sdl.PollEvent(out ev))
            {
                switch (ev.Type)
                {
                    case EventType.Quit:
                    case EventType.WindowCloseRequested:
                        // The import cannot be left mid-write; closing is held
                        // until it has stopped.
                        if (model.Busy)
                            break;
                        // False tells the caller to close the window, not to carry on.
                        return false;

                    case EventType.MouseButtonDown when ev.MouseButton == 1:
                    {
                        // Window pixels are mapped to canvas coordinates before the UI sees them.
                        var (x, y) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                        app.MouseDown(x, y);
                        break;
                    }

                    case EventType.MouseButtonUp when ev.MouseButton == 1:
                    {
                        var (x, y) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                        app.MouseUp(x, y);
                        break;
                    }

                    case EventType.MouseMotion:
                    {
                        var (x, y) = screen.ToCanvas(ev.MouseX, ev.MouseY);
                        app.MouseMove(x, y);
                        break;
                    }

                    case EventType.MouseWheel:
                        // Only the direction is passed on: one step per event, whatever the
                        // amount.
                        app.Wheel(ev.WheelY > 0 ? 1 : -1);
                        break;

                    case EventType.KeyDown:
                        if (KeyMap.ToUiKey(ev.Key) is { } key)
                            app.Key(key, (ev.KeyMod & Sdl.Sdl.ModShift) != 0); // either shift key
                        break;

                    case EventType.TextInput:
                        app.Text(Sdl.Sdl.TextOf(ref ev));
                        break;
                }
            }

            // Every dialog result waiting this frame is handed over, not just the first.
            while (Sdl.Sdl.TakeDialogResult(out dialog, out picked, out accepted))
                model.Picked(picked);

            // Checked after the dialog results, so a quit chosen in this frame takes effect before
            // drawing.
            if (model.Quit)
                return false;

            // The tick comes before the draw, so the frame shows the state at this time.
            app.Tick(now);

            // The canvas follows the window's size, so it is resized every
            // frame.
            var (outputWidth, outputHeight) = screen.OutputSize;
            canvas.Resize(outputWidth, outputHeight);
            app.Draw(canvas);
            screen.Present(framebuffer, palette, canvas);

            // Save one frame and stop, for checking the layout: at the end of a bounded run, or
            // a second in.
            if (screenshot is not null && now >= (exitAfter ?? ScreenshotAt))
            {
                using var stream = File.Create(screenshot);
                PngWriter.WriteRgba(stream, canvas.Width, canvas.Height,
                    MemoryMarshal.AsBytes(canvas.Pixels.AsSpan()));
                // Leaving the loop returns true, as a finished import does.
                break;
            }

            if (exitAfter is { } deadline && now >= deadline)
                break;

            // With the work above, this holds the loop to at most about 60 frames a second.
            Sdl.Sdl.Delay(16);
        }
        return true;
    }

    /// <summary>
    /// Imports the game's data from an installed folder or an installer into
    /// the data folder.
    /// </summary>
    private static bool Import(string source, string dataFolder, string fonts, IProgress<ImportProgress> progress, TextWriter log)
    {
        // Lines written to the caller's log are also written to the console.
        log = new TeeWriter(log, Console.Out);   // kept and on the console as well.
        log.WriteLine($"Importing from {source} into {dataFolder}");

        var tool = Path.Combine(AppContext.BaseDirectory, ToolsFolder, OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg");
        // A missing fonts folder or ffmpeg is passed as null, and the import goes on without it.
        var fontsFolder = Directory.Exists(fonts) ? fonts : null;
        var ffmpeg = File.Exists(tool) ? tool : null;

        // An installer: the game's own files are inside it.
        if (File.Exists(source) && source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return InstallerImport.Run(source, dataFolder, ffmpeg, log, progress, fontsFolder);

        return Importer.Run(source, dataFolder, ffmpeg, log, progress, fontsFolder);
    }
}
