using PellaDex.Media.Vorbis;

namespace PellaDex.Audio;

/// <summary>The game's music tracks, Ogg Vorbis files read by track number.</summary>
public sealed class OggMusicSource
{
    private readonly Func<int, byte[]?> _read;

    /// <summary>Reads a track's file, null when there is none.</summary>
    public OggMusicSource(Func<int, byte[]?> read) => _read = read;

    /// <summary>A decoder at the track's start; null for a missing or unreadable track.</summary>
    internal VorbisDecoder? Open(int track)
    {
        if (_read(track) is not { } bytes)
        {
            return null;
        }

        try
        {
            return new VorbisDecoder(bytes);
        }
        catch (InvalidDataException e)
        {
            Console.Error.WriteLine($"Music track {track}: {e.Message}");
            return null;
        }
    }
}
