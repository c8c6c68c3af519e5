using PellaDex.Media.Vorbis;

namespace PellaDex.Audio;

/// <summary>
/// Streams the screen's track, looping it, and the battle track while a battle is on; the screen's
/// track resumes where it was when the battles end.
/// </summary>
public sealed class MusicPlayer
{
    /// <summary>The first track no screen asks for (they use 2, 3 and 14).</summary>
    public const int BattleTrack = 4;

    private readonly OggMusicSource _source;
    private Playing? _screen;
    private Playing? _battle;
    private int _battles;

    public MusicPlayer(OggMusicSource source) => _source = source;

    public void Request(int track)
    {
        if (_screen?.Track != track)
        {
            _screen = Open(track);
        }
    }

    /// <summary>Battles are counted, so the music ends only when the last of several has ended.</summary>
    public void Battle(bool on)
    {
        _battles = Math.Max(0, _battles + (on ? 1 : -1));
        if (on && _battles == 1)
        {
            _battle = Open(BattleTrack);
        }
    }

    /// <summary>Adds the music into output (stereo at the mixer's rate) times the gain.</summary>
    internal void MixInto(Span<float> output, float gain)
    {
        Playing? playing = _battles > 0 ? _battle : _screen;
        if (playing == null)
        {
            return;
        }

        int frames = output.Length / 2;
        int given = 0;
        while (given < frames)
        {
            int got = playing.Stream.MixInto(output.Slice(given * 2), gain);
            given += got;
            if (given == frames)
            {
                break;
            }

            float[]? chunk;
            try
            {
                chunk = playing.Decoder.Read();
            }
            catch (InvalidDataException e)
            {
                // A damaged page ends the track there.
                Console.Error.WriteLine($"Music track {playing.Track}: {e.Message}");
                chunk = null;
            }

            if (chunk == null)
            {
                // A finished track starts again; one that gives nothing even from its start waits.
                if (playing.Restarted)
                {
                    return;
                }
                playing.Restart(_source);
                continue;
            }

            if (chunk.Length > 0)
            {
                playing.Restarted = false;
            }
            playing.Stream.Add(chunk);
        }
    }

    private Playing? Open(int track) => _source.Open(track) is { } decoder ? new Playing(track, decoder) : null;

    private sealed class Playing(int track, VorbisDecoder decoder)
    {
        public int Track { get; } = track;
        public VorbisDecoder Decoder { get; private set; } = decoder;
        public PcmStream Stream { get; private set; } = new(decoder.SampleRate, decoder.Channels);
        public bool Restarted { get; set; }

        public void Restart(OggMusicSource source)
        {
            if (source.Open(Track) is { } decoder)
            {
                Decoder = decoder;
            }
            Restarted = true;
        }
    }
}
