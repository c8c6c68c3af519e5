using System.Diagnostics;

namespace PellaDex.Tests.Media;

/// <summary>
/// Makes the test sounds at test time with Debian's ffmpeg and vorbis-tools (oggenc), which CI
/// installs; nothing is committed.
/// </summary>
internal static class SoundTools
{
    public static string Folder()
    {
        string folder = Path.Combine(Path.GetTempPath(), "pelladex-sound-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>A WAV from an ffmpeg lavfi source, e.g. "sine=frequency=440:duration=1".</summary>
    public static string Wav(string folder, string name, string source, int rate, int channels, string codec = "pcm_s16le")
    {
        string path = Path.Combine(folder, name);
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", source, "-ar", rate.ToString(), "-ac", channels.ToString(), "-c:a", codec, path);
        return path;
    }

    /// <summary>Ogg Vorbis through libvorbis's own encoder.</summary>
    public static string Ogg(string folder, string name, string wav, int quality = 3)
    {
        string path = Path.Combine(folder, name);
        Run("oggenc", "-Q", "-q", quality.ToString(), "-o", path, wav);
        return path;
    }

    /// <summary>ffmpeg's own decode of a file as interleaved floats.</summary>
    public static float[] FfmpegDecode(string path)
    {
        string raw = path + ".f32";
        Run("ffmpeg", "-v", "error", "-y", "-i", path, "-f", "f32le", "-c:a", "pcm_f32le", raw);
        byte[] bytes = File.ReadAllBytes(raw);
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }

    public static void Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { RedirectStandardError = true };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} failed: {error}");
    }
}
