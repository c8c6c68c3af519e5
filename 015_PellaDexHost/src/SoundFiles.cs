/*
 * Builds the mixer from the sound and music files under the data folders; each file is looked up
 * by a lower-cased, forward-slash path and read only when asked for.
 */
using PellaDex.Audio;
using PellaDex.Data;

namespace PellaDex.Host;

/// <summary>The game's sound effects and music tracks, found under the original data folders and brought
/// into the mixer.</summary>
internal static class SoundFiles
{
    public static Mixer Load(DataFiles files)
    {
        var sounds = Index(files.FilesUnder(["original", "Sound"]));
        var tracks = Index(files.FilesUnder(["original", "MUSIC"]));

        var bank = new SoundBank(path => Lookup(sounds, path));
        // Track 3 is asked for as track03.ogg.
        var music = new MusicPlayer(new OggMusicSource(track => Lookup(tracks, $"track{track:00}.ogg")));

        return new Mixer(bank, music);
    }

    /// <summary>
    /// When two files differ only in case or separator, the first in their group wins.
    /// </summary>
    private static Dictionary<string, string> Index(IReadOnlyDictionary<string, string> files)
        => files.GroupBy(f => f.Key.Replace('\\', '/').ToLowerInvariant()).ToDictionary(g => g.Key, g => g.First().Value);

    internal static byte[]? Lookup(Dictionary<string, string> index, string name)
        => index.TryGetValue(name.ToLowerInvariant(), out string? path) ? File.ReadAllBytes(path) : null;
}
