// Writes stand-ins for the original game's proprietary files, which can't be had here: a
// stand-in imported data folder to play on, a stand-in game folder in the original formats and a
// stand-in offline installer to import from. All content is invented; the art is placeholders.
namespace PellaDex.StandIn;

public static class Program
{
    private const string Usage =
        "usage: StandInData data OUT [--upscale] [--ffmpeg PATH] | original OUT [--ffmpeg PATH]\n" +
        "       | installer OUT.exe [--stored|--lzma|--lzma2] [--ffmpeg PATH] | galaxy-stub OUT.exe";

    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        int at = Array.IndexOf(args, "--ffmpeg");
        string? ffmpeg = at >= 0 && at + 1 < args.Length ? args[at + 1] : FindFfmpeg();
        string output = args[1];
        switch (args[0])
        {
            case "data":
                DataFolder.Write(output, ffmpeg, args.Contains("--upscale"));
                break;
            case "original":
                OriginalFolder.Write(output, ffmpeg);
                break;
            case "installer":
                int compression = args.Contains("--stored") ? InstallerWriter.Stored
                    : args.Contains("--lzma") ? InstallerWriter.Lzma : InstallerWriter.Lzma2;
                string game = Path.Combine(Path.GetTempPath(), "pelladex-standin-" + Guid.NewGuid().ToString("N"));
                try
                {
                    OriginalFolder.Write(game, ffmpeg);
                    InstallerWriter.Write(output, InstallerWriter.ItemsOf(game), compression);
                }
                finally
                {
                    Directory.Delete(game, true);
                }
                break;
            case "galaxy-stub":
                InstallerWriter.WriteGalaxyStub(output);
                break;
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
        Console.WriteLine($"Wrote {output}");
        return 0;
    }

    /// <summary>The ffmpeg command on the PATH, or null; without it the movie and music are left out.</summary>
    public static string? FindFfmpeg() =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator)
            .Select(dir => Path.Combine(dir, "ffmpeg")).FirstOrDefault(File.Exists);
}
