namespace PellaDex.Audio;

/// <summary>
/// Plays the sound ids the screens name and mixes effects, voices, music and a movie's sound at the
/// volumes set, into 44100 Hz stereo 16-bit samples for the output.
/// </summary>
public sealed class Mixer : ISoundPlayer
{
    public const int Rate = PcmStream.Rate;
    public const int Channels = 2;

    private readonly SoundBank _bank;
    private readonly MusicPlayer _music;
    private readonly List<Voice> _playing = [];
    private readonly object _lock = new();
    private PcmStream? _movie;
    private float _fx = 1, _voice = 1, _musicLevel = 1;
    private float[] _mix = [];

    public Mixer(SoundBank bank, MusicPlayer music)
    {
        _bank = bank;
        _music = music;
    }

    public void Play(int id, bool loop = false)
    {
        lock (_lock)
        {
            if (_bank.Get(id) is { Samples.Length: > 0 } sound)
            {
                _playing.Add(new Voice(id, sound, loop));
            }
        }
    }

    public void Stop(int id)
    {
        lock (_lock)
        {
            _playing.RemoveAll(v => v.Id == id);
        }
    }

    public void SetVolumes(int fx, int voice, int music)
    {
        lock (_lock)
        {
            _fx = Math.Clamp(fx, 0, 127) / 127f;
            _voice = Math.Clamp(voice, 0, 127) / 127f;
            _musicLevel = Math.Clamp(music, 0, 127) / 127f;
        }
    }

    public void RequestMusic(int track)
    {
        lock (_lock)
        {
            _music.Request(track);
        }
    }

    public void BattleMusic(bool on)
    {
        lock (_lock)
        {
            _music.Battle(on);
        }
    }

    /// <summary>A movie's decoded sound, played as it comes at full level; rate and channels are the chunk's.</summary>
    public void QueueMovie(float[] samples, int sampleRate, int channels)
    {
        lock (_lock)
        {
            // A movie of another rate or layout starts afresh.
            if (_movie?.SourceRate != sampleRate || _movie.SourceChannels != channels)
            {
                _movie = new PcmStream(sampleRate, channels);
            }
            _movie.Add(samples);
        }
    }

    /// <summary>Drops the movie's sound not yet played.</summary>
    public void ClearMovie()
    {
        lock (_lock)
        {
            _movie = null;
        }
    }

    /// <summary>Fills output with the next output.Length / 2 stereo frames of the mix.</summary>
    public void Mix(Span<short> output)
    {
        lock (_lock)
        {
            if (_mix.Length < output.Length)
            {
                _mix = new float[output.Length];
            }
            Span<float> mix = _mix.AsSpan(0, output.Length);
            mix.Clear();

            foreach (Voice voice in _playing)
            {
                voice.MixInto(mix, voice.Sound.Voice ? _voice : _fx);
            }
            _playing.RemoveAll(v => v.Done);

            _music.MixInto(mix, _musicLevel);
            _movie?.MixInto(mix, 1);

            for (int i = 0; i < mix.Length; i++)
            {
                output[i] = (short)Math.Clamp(mix[i] * 32767f, -32768f, 32767f);
            }
        }
    }

    private sealed class Voice(int id, BankSound sound, bool loop)
    {
        private int _at;

        public int Id { get; } = id;
        public BankSound Sound { get; } = sound;
        public bool Done { get; private set; }

        public void MixInto(Span<float> mix, float gain)
        {
            float[] samples = Sound.Samples;
            for (int i = 0; i < mix.Length; i++)
            {
                if (_at == samples.Length)
                {
                    if (!loop)
                    {
                        Done = true;
                        return;
                    }
                    _at = 0;
                }
                mix[i] += samples[_at++] * gain;
            }
        }
    }
}
