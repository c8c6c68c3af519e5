// Writes stand-ins for the original game's proprietary files: a stand-in for the installed
// game's folder in its original formats (Data/*, Image/*.img, the pft fonts, PalData, the
// executable, _Movie, Sound and MUSIC), with invented content and placeholder art.
using System.Diagnostics;
using PellaDex.Data.Art;
using PellaDex.Data.Resources;

namespace PellaDex.StandIn;

public static class OriginalFolder
{
    public const string Executable = PellaDex.Data.Install.GameInstall.Executable;

    /// <summary>The picture files and the ids each holds; Main adds every view's background.</summary>
    public static readonly string[] ImageFiles =
        ["Advisors", "Combat", "Empire", "Infra", "Main", "Planets", "Ships", "Surface", "Tech", "Universe"];

    /// <summary>The fonts the game ships, by the size in their names.</summary>
    public static readonly int[] FontSizes = [8, 9, 10, 11, 12, 14, 18];

    /// <summary>The movies, by their names in _Movie.</summary>
    public static readonly string[] Movies = ["Mix_LOGOS.smk"];

    /// <summary>The palette each picture file's placeholders are drawn for (its index among 1000..1014).</summary>
    public static int PaletteOf(string imageFile) => imageFile switch
    {
        "Main" => 5, "Universe" => 0, "Combat" => CombatPalette, "Ships" => 7, "Tech" => 2, "Advisors" => 3, "Empire" => 4, _ => 6,
    };

    private const int CombatPalette = 7;

    /// <summary>The palette a screen draws its view in, as the screens' PaletteIndex say; 5 for the rest.</summary>
    public static int ScreenPalette(int view) => view switch
    {
        31000 => 1, 18000 => 2, 11000 => 3, 11300 or 25000 => 4, 14000 => 6, 22000 => 0, 26000 => 11, 32000 => 12, 16000 => 13,
        _ => 5,
    };

    /// <summary>The Main pictures GameTheme and the screens ask for, with their sizes.</summary>
    private static readonly (int Id, int Width, int Height)[] _mainPictures =
    [
        (44300, 320, 180), (32033, 12, 12), (32133, 12, 12), (25004, 10, 10), (25104, 10, 10),
        (44501, 40, 16), (44601, 40, 16), (44502, 12, 16), (44602, 12, 16), (44504, 12, 16), (44604, 12, 16),
        (18011, 16, 16), (44310, 12, 8), (44311, 12, 12), (44312, 12, 12), (44313, 12, 40),
    ];

    /// <summary>Writes the folder; <paramref name="ffmpeg"/>, when given, makes the movie and the music.</summary>
    public static void Write(string folder, string? ffmpeg = null)
    {
        string data = Directory.CreateDirectory(Path.Combine(folder, "Data")).FullName;
        var views = StandInViews.All();

        var palettes = new ContainerWriter();
        for (int p = 0; p < 15; p++) palettes.Add(ResourceType.Palette, 1000 + p, Records.Palette(Palette(p)));
        palettes.Save(Path.Combine(data, "PalData"));

        var strings = new ContainerWriter();
        foreach (var (id, list) in Content.StringLists(views.Keys)) strings.Add(ResourceType.StringList, id, Records.StringList(list));
        strings.Save(Path.Combine(data, "StrData"));

        var game = new ContainerWriter();
        foreach (var race in Content.Species()) game.Add(ResourceType.Race, race.RaceId, Records.Race(race));
        game.Save(Path.Combine(data, "GameData"));

        var tech = new ContainerWriter();
        var techs = Content.Techs();
        for (int i = 0; i < techs.Count; i++)
        {
            var t = techs[i];
            int field = t.ClassId switch { 6001 or 6002 or 6003 or 6004 => 2, 6006 or 6008 => 1, 6007 or 6009 => 4, 6010 => 3, _ => 0 };
            tech.Add(ResourceType.Tech, i + 1, Records.Tech(t.ClassId, i + 1, i, field, t.ResearchCost, t.Cost, t.BuildCost,
                t.Kind, t.Prerequisite > 0 ? [t.Prerequisite] : [], t.HitPoints, t.Size, t.Details));
        }
        tech.Save(Path.Combine(data, "TechData"));

        var hulls = new ContainerWriter();
        for (int h = 0; h < Content.Hulls.Length; h++)
            hulls.Add(ResourceType.Hull, PellaDex.Data.Tables.Hull.FirstId + h, Records.Hull(Content.Hulls[h].Structure, Content.Hulls[h].Capacity, Content.Hulls[h].Cost));
        hulls.Save(Path.Combine(data, "HullData"));

        var layouts = new ContainerWriter();
        foreach (var (id, window) in views) layouts.Add(ResourceType.View, id, window.ToArray());
        layouts.Save(Path.Combine(data, "ViewData"));

        File.WriteAllBytes(Path.Combine(data, "PrefData"), Records.Preferences(
            [("GameSpeed", 2), ("PlayMovies", false), ("SoundFXVolume", 80), ("PlayerName", "Stand-in")]));
        foreach (int size in FontSizes) File.WriteAllBytes(Path.Combine(data, $"pft{size}"), Records.Font(size, 32, 126));

        string image = Directory.CreateDirectory(Path.Combine(folder, "Image")).FullName;
        foreach (string name in ImageFiles) Pictures(name, views.Keys).Save(Path.Combine(image, name + ".img"));

        File.WriteAllBytes(Path.Combine(folder, Executable), StandIn.Executable.Build());
        Sounds(folder);
        if (ffmpeg is not null)
        {
            foreach (string movie in Movies) Movie(ffmpeg, Path.Combine(folder, "_Movie", movie));
            Ffmpeg(ffmpeg, Path.Combine(folder, "MUSIC", "Track02.ogg"), "-f", "lavfi", "-i", "sine=frequency=330:duration=1", "-c:a", "libvorbis", "-f", "ogg");
        }
    }

    /// <summary>
    /// Palette <paramref name="p"/>: index 0 black, 1 the transparent magenta, 255 white, and
    /// between them one smooth ramp of colours, laid over the indexes in an order of the palette's
    /// own (a shuffle seeded with p). A picture drawn along the ramp in one palette's order jumps
    /// between unlike colours in any other, so PaletteGuess can tell which palette it was drawn for.
    /// </summary>
    public static Rgb[] Palette(int p)
    {
        var colors = new Rgb[256];
        for (int i = 0; i < 256; i++)
        {
            int t = Order(p)[i];
            colors[i] = new Rgb((byte)t, (byte)(t / 2 + p * 8), (byte)(255 - t));
        }
        colors[0] = new Rgb(0, 0, 0);
        colors[1] = new Rgb(255, 0, 255);
        colors[255] = new Rgb(255, 255, 255);
        return colors;
    }

    /// <summary>The index that holds ramp step <paramref name="t"/> in palette <paramref name="p"/>, never 0, 1 or 255.</summary>
    public static byte RampIndex(int p, int t)
    {
        int i = Array.IndexOf(Order(p), t & 255);
        return i is 0 or 1 or 255 ? RampIndex(p, t + 1) : (byte)i;
    }

    /// <summary>The ramp step each index of palette <paramref name="p"/> holds: a fixed shuffle of 0 to 255.</summary>
    private static int[] Order(int p)
    {
        var order = Enumerable.Range(0, 256).ToArray();
        new Random(1000 + p).Shuffle(order);
        return order;
    }

    /// <summary>
    /// A placeholder picture drawn for palette <paramref name="palette"/>: a one-pixel frame in
    /// colour 255 around a ramp starting at a step of its own, so the placeholders can be
    /// told apart on screen. A large one changes along its rows only every 32 pixels, so its runs pack it small.
    /// </summary>
    public static byte[] Placeholder(int id, int width, int height, int palette)
    {
        var order = Order(palette);
        var steps = new byte[256];
        for (int i = 255; i >= 0; i--) steps[order[i]] = (byte)(i is 0 or 1 or 255 ? 2 : i);
        var pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = x == 0 || y == 0 || x == width - 1 || y == height - 1 ? (byte)255
                    : steps[(id * 37 + x / (width > 64 ? 32 : 1) + y) % 200 + 30];
        return pixels;
    }

    /// <summary>
    /// A combat sprite: transparent (1) but for a block whose last row is <paramref name="lastRow"/>,
    /// which SpriteRows measures back.
    /// </summary>
    public static byte[] Sprite(int width, int height, int lastRow)
    {
        var pixels = new byte[width * height];
        Array.Fill(pixels, Picture.Transparent);
        for (int y = Math.Max(1, lastRow - 3); y <= lastRow; y++)
            for (int x = 2; x < width - 2; x++) pixels[y * width + x] = RampIndex(CombatPalette, 60 + 4 * (x + y));
        return pixels;
    }

    /// <summary>The Combat sprites: ship pictures in eight fleet colours and three sizes, as the lobby and options read them.</summary>
    public static IEnumerable<(int Id, int Width, int Height, int LastRow)> CombatSprites()
    {
        for (int color = 0; color < 8; color++)
            foreach (int kind in new[] { 1101, 1301 })
                for (int hull = 0; hull < 6; hull++)
                {
                    int size = kind == 1101 ? 12 : 20;
                    yield return (color * 1000 + kind + hull, size, size, size - 2 - hull % 3);
                }
    }

    private static ContainerWriter Pictures(string name, IEnumerable<int> views)
    {
        var file = new ContainerWriter();
        int palette = PaletteOf(name);
        byte[] Placeholder(int id, int w, int h) => OriginalFolder.Placeholder(id, w, h, palette);
        void Add(int id, int w, int h, byte[] pixels, int part = 0) =>
            file.Add(ResourceType.Picture, id, Records.Picture(part, part, w, h, pixels));
        switch (name)
        {
            case "Main":
                // A screen's background drawn for the palette the screen shows it in.
                foreach (int id in views.Where(v => _mainPictures.All(m => m.Id != v)))
                    Add(id, 640, 480, OriginalFolder.Placeholder(id, 640, 480, ScreenPalette(id)));
                foreach (var (id, w, h) in _mainPictures) Add(id, w, h, Placeholder(id, w, h));
                Add(25000, 640, 480, OriginalFolder.Placeholder(25000, 640, 480, ScreenPalette(25000)));
                // A repeated id: the second part is not reachable by its id and imports as 44300.1.png.
                Add(44300, 8, 8, Placeholder(1, 8, 8), part: 1);
                break;
            case "Combat":
                foreach (var (id, w, h, last) in CombatSprites()) Add(id, w, h, Sprite(w, h, last));
                break;
            case "Universe":
                Add(1, 640, 480, Placeholder(1, 640, 480));
                for (int id = 2; id <= 12; id++) Add(id, 16, 16, Placeholder(id, 16, 16));
                break;
            default:
                // Twenty small pictures, ids 0 to 19 and 1000 up for advisors' portraits by species.
                for (int id = 0; id < 20; id++) Add(id, 32, 32, Placeholder(id, 32, 32));
                // Here too a second part under one id, which imports as 5.1.png.
                if (name == "Tech") Add(5, 8, 8, Placeholder(99, 8, 8), part: 1);
                if (name == "Advisors")
                    for (int s = 1; s <= 10; s++)
                        for (int v = 0; v < 10; v++) Add(s * 1000 + v, 48, 48, Placeholder(s * 10 + v, 48, 48));
                break;
        }
        return file;
    }

    /// <summary>A few short sound effects as 8-bit mono PCM WAV files, at paths the game's Sound folder has and SoundBank names.</summary>
    private static void Sounds(string folder)
    {
        string[] names =
        [
            "ALERTS/ALERT_1.WAV", "BUTTONS/CLICKS/BTNIN.WAV", "BUTTONS/CLICKS/BTNOUT.WAV", "MISC/CHNGWIN.WAV", "Guns/Laser1.WAV",
            "EXPLOSIO/SHIPS/EXP1.WAV", "SPECIES/SELECTS/FRNTLOCK.WAV", "Voices/BattleStations.WAV", "Voices/YesCommander.WAV",
        ];
        for (int n = 0; n < names.Length; n++)
        {
            string path = Path.Combine(folder, "Sound", names[n]);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, Wave(11025, 220 * (n + 1), 2205));
        }
    }

    /// <summary>RIFF WAVE, PCM, 8 bits, one channel: a square tone.</summary>
    public static byte[] Wave(int rate, int frequency, int samples)
    {
        var pcm = new byte[samples];
        for (int i = 0; i < samples; i++) pcm[i] = (byte)(i * frequency * 2 / rate % 2 == 0 ? 160 : 96);
        return new Bytes().Raw("RIFF"u8).I32(36 + samples).Raw("WAVEfmt "u8).I32(16).I16(1).I16(1).I32(rate).I32(rate)
            .I16(1).I16(8).Raw("data"u8).I32(samples).Raw(pcm).ToArray();
    }

    /// <summary>
    /// A one-second test-pattern movie with sound. ffmpeg has no Smacker encoder, so the file is an
    /// AVI under the .smk name the importer looks for; ffmpeg reads a file by its content, not its
    /// name.
    /// </summary>
    public static void Movie(string ffmpeg, string path) =>
        Ffmpeg(ffmpeg, path, "-f", "lavfi", "-i", "testsrc=size=64x48:rate=10:duration=1", "-f", "lavfi", "-i",
            "sine=frequency=440:duration=1", "-c:v", "mpeg4", "-c:a", "pcm_u8", "-shortest", "-f", "avi");

    private static void Ffmpeg(string ffmpeg, string path, params string[] arguments)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var info = new ProcessStartInfo(ffmpeg) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-nostdin", "-v", "error", "-y" }.Concat(arguments).Append(path)) info.ArgumentList.Add(a);
        using var process = Process.Start(info)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException($"ffmpeg could not write {path}: {error}");
    }
}
