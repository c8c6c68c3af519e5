/*
 * Converts each .smk cut scene to mp4 by running ffmpeg once per file, then rewrites movies.toml
 * to list the conversions that succeeded. A movie is skipped when the old index recorded the same
 * settings string for it and its mp4 is not older than the source. Convert encodes into a .part
 * file and moves it into place only when ffmpeg exits with code 0.
 */
using System.Globalization;
using System.Text;
using PellaDex.Data.Toml;

namespace PellaDex.Data.Import;

// Converts the game's cut scenes from _Movie/ to mp4. ffmpeg comes from the caller.
public static class MovieImporter
{
    public const string MovieFolder = "movies";
    public const string MovieIndex = "movies.toml";

    /// <summary>
    /// Joined with the audio arguments, these form the settings string stored in the index, so
    /// changing any value reconverts every movie on the next run.
    /// </summary>
    private static readonly string[] _videoArgs = { "-c:v", "libx264", "-preset", "slow", "-crf", "12", "-pix_fmt", "yuv420p", "-threads", "4" };
    private static readonly string[] _audioArgs = { "-c:a", "aac", "-b:a", "192k" };

    // A rerun keeps the files whose source and settings did not change. Returns false if any file
    // failed to convert, reported in the log.
    public static bool ImportAll(string gameFolder, string outFolder, string ffmpeg, System.IO.TextWriter log, System.Action<int, int>? done = null)
    {
        var output = System.IO.Directory.CreateDirectory(System.IO.Path.Combine(outFolder, MovieFolder)).FullName;
        // Ordinal sorting keeps the conversion order and the index order the same from run to run.
        var sources = System.IO.Directory.GetFiles(System.IO.Path.Combine(gameFolder, "_Movie"))
            .Where(p => p.EndsWith(".smk", System.StringComparison.OrdinalIgnoreCase))
            .Order(System.StringComparer.Ordinal).ToArray();
        var settings = string.Join(' ', _videoArgs.Concat(_audioArgs));
        var previous = PreviousSettings(System.IO.Path.Combine(output, MovieIndex));

        var errors = new string?[sources.Length];
        for (var i = 0; i < sources.Length; i++)
        {
            var target = System.IO.Path.GetFileNameWithoutExtension(sources[i]) + ".mp4";
            var path = System.IO.Path.Combine(output, target);
            // For intro.smk, the target intro.mp4 is kept only if the old index maps intro.mp4 to
            // the current settings, the file exists, and its write time is not earlier than
            // intro.smk's. With no index, every movie converts.
            var fresh = previous.TryGetValue(target, out var chosen) && chosen == settings
                && System.IO.File.Exists(path) && System.IO.File.GetLastWriteTimeUtc(path) >= System.IO.File.GetLastWriteTimeUtc(sources[i]);
            errors[i] = fresh ? null : Convert(ffmpeg, sources[i], path);
            // Reported after every file, including skipped ones, as a 1-based count out of the
            // total.
            done?.Invoke(i + 1, sources.Length);
        }

        // The index is rebuilt from scratch. Failed movies get no entry, so the next run has no
        // previous settings for them and retries them.
        var index = new StringBuilder("# Movies converted from _Movie/*.smk. The game names movies by their .smk\n# file name; lookups ignore case, as on Windows.\n\n");
        var ok = true;
        for (var i = 0; i < sources.Length; i++)
        {
            var name = System.IO.Path.GetFileName(sources[i]);
            var error = errors[i];
            if (error != null)
            {
                log.WriteLine($"Could not convert {name}: {error}");
                ok = false;
                continue;
            }
            index.Append("[[movie]]\n");
            index.Append(CultureInfo.InvariantCulture, $"original = \"{name}\"\n");
            index.Append(CultureInfo.InvariantCulture, $"file = \"{System.IO.Path.GetFileNameWithoutExtension(name)}.mp4\"\n");
            index.Append(CultureInfo.InvariantCulture, $"settings = \"{settings}\"\n\n");
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(output, MovieIndex), index.ToString());
        // Counts successes: 10 sources with 2 errors logs "Movies: 8".
        log.WriteLine($"Movies: {sources.Length - errors.Count(e => e != null)}");
        return ok;
    }

    private static System.Collections.Generic.Dictionary<string, string> PreviousSettings(string indexPath)
    {
        var previous = new System.Collections.Generic.Dictionary<string, string>();
        if (!System.IO.File.Exists(indexPath))
        {
            return previous;
        }
        // Entries whose file or settings value is missing or is not a string are ignored.
        foreach (var entry in TomlReader.Tables(TomlReader.Parse(System.IO.File.ReadAllText(indexPath)), "movie"))
        {
            if (entry.TryGetValue("file", out var file) && file is string target
                && entry.TryGetValue("settings", out var settings) && settings is string chosen)
            {
                previous[target] = chosen;
            }
        }
        return previous;
    }

    // Null on success, the encoder's error otherwise. Output goes to a temporary file first so a
    // rerun can never keep a half-written one.
    private static string? Convert(string ffmpeg, string source, string target)
    {
        var part = target + ".part";
        var info = new System.Diagnostics.ProcessStartInfo(ffmpeg)
        {
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // -nostdin keeps ffmpeg from reading input, -v error limits stderr to the errors returned
        // below, and -y overwrites a leftover .part file.
        var arguments = new System.Collections.Generic.List<string> { "-nostdin", "-v", "error", "-y", "-i", source };
        arguments.AddRange(_videoArgs);
        arguments.AddRange(_audioArgs);
        // -f mp4 is required because the .part extension does not name a container.
        arguments.AddRange(new[] { "-movflags", "+faststart", "-f", "mp4", part });
        foreach (var argument in arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = System.Diagnostics.Process.Start(info);
        if (process == null)
        {
            return "ffmpeg did not start";
        }

        // Drained while ffmpeg runs, so its pipes cannot fill up and stall it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        output.Wait();
        process.WaitForExit();
        if (process.ExitCode == 0)
        {
            System.IO.File.Move(part, target, true);
            return null;
        }
        // On failure any earlier mp4 is left untouched, but the rewritten index will not list it.
        System.IO.File.Delete(part);
        return error.Trim();
    }
}
