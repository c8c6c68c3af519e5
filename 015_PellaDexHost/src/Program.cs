using PellaDex.Data.Import;
using PellaDex.Host.Headless;
using PellaDex.Host.Platform;
using PellaDex.Modding;

namespace PellaDex.Host;

/// <summary>The start: the options, then a console mode or the game window.</summary>
internal static class Program
{
    /// <summary>Where an import puts the game's data, under the player's own folder.</summary>
    public const string DataFolderName = "data";
    public const string ModsFolderName = "mods";

    static int Main(string[] args)
    {
        NativeLibraries.Register();
        var options = HostOptions.Parse(args, Console.Error);
        // HostOptions has already said which argument it could not read.
        if (options is null)
            return 2;
        var folder = UserFolder();
        CrashReport.Install(folder);
        return Run(options, folder, Console.Out);
    }

    /// <summary>The player's folder: settings, saves, designed species, mods and the imported data.</summary>
    static string UserFolder()
        => Sdl.Sdl.GetPrefPath(Strings.Organization, Strings.WindowTitle) ?? AppContext.BaseDirectory;

    /// <summary>The mod folders: the ones shipped beside the game, then the player's own.</summary>
    static string[] ModsFolders(string folder)
        => [Path.Combine(AppContext.BaseDirectory, ModsFolderName), Path.Combine(folder, ModsFolderName)];

    internal static int Run(HostOptions options, string folder, TextWriter log)
    {
        if (options.IsImport)
            return Import(options, log) ? 0 : 1;
        if (options.UpscaleData is { } upscale)
        {
            log.WriteLine(string.Format(Strings.Upscaled, UpscaleImporter.UpscaleAll(upscale)));
            return 0;
        }
        var data = Path.Combine(folder, DataFolderName);
        bool console = options.HeadlessTicks is not null || options.VerifyReplay is not null
            || options.SoakTicks is not null || options.Dedicated is not null;
        if (console && !Importer.IsImported(data))
        {
            log.WriteLine(string.Format(Strings.NoData, data));
            return 1;
        }
        var settings = new Replay(options.Seed, options.Stars, options.Players, options.Difficulty, []);
        if (console && options.Dedicated is null)
        {
            var mods = ModHost.Load(ModsFolders(folder), options.Mods);
            foreach (var problem in mods.Errors)
                log.WriteLine(problem);
            if (options.VerifyReplay is { } replay)
                return HeadlessRunner.Verify(data, replay, log, mods);
            if (options.HeadlessTicks is { } ticks)
                return HeadlessRunner.Record(data, settings, ticks, options.ReplayOut!, log, mods);
            return SoakRunner.Run(data, settings, options.SoakTicks!.Value, log, mods);
        }
        if (options.Dedicated is not null)
        {
            var runtime = ModRuntime.Own(data, ModsFolders(folder), options.Mods);
            foreach (var problem in runtime.Problems)
                log.WriteLine(problem);
            using var stop = new CancellationTokenSource();
            // Ctrl+C ends the game loop, and the replay is still written.
            Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
            return DedicatedServer.Run(options, runtime.Launcher.Tables, log, stop.Token, runtime.Assets.Strings, runtime.Mods);
        }
        return GameWindow.Run(options, folder, data, ModsFolders(folder));
    }

    static bool Import(HostOptions options, TextWriter log)
    {
        string source = options.ImportFrom!, target = options.ImportTo!;
        log.WriteLine(string.Format(Strings.ImportFrom, source, target));
        var fonts = Path.Combine(AppContext.BaseDirectory, "fonts");
        var modernFonts = Directory.Exists(fonts) ? fonts : null;
        // An installer: the game's own files are inside it.
        if (File.Exists(source) && source.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return InstallerImport.Run(source, target, options.Ffmpeg, log, null, modernFonts);
        return Importer.Run(source, target, options.Ffmpeg, log, null, modernFonts);
    }
}
