namespace PellaDex.Audio;

/// <summary>
/// Interleaved PCM of any rate and channel count in, the mixer's 44100 Hz stereo out, by linear
/// interpolation. Mono is doubled; past two channels only the first two are kept.
/// </summary>
internal sealed class PcmStream
{
    public const int Rate = 44100;

    private readonly int _channels;
    private readonly double _step;
    // Source frames not yet passed, in stereo, and the read position among them.
    private float[] _frames = new float[1024];
    private int _count;
    private double _position;
    private bool _ended;

    public PcmStream(int rate, int channels)
    {
        SourceRate = rate;
        _channels = channels;
        _step = (double)rate / Rate;
    }

    public int SourceRate { get; }

    public int SourceChannels => _channels;

    /// <summary>No more input will come: the last frame is played out instead of waiting for the next.</summary>
    public bool Ended => _ended && _position >= _count - (_count > 0 ? 1 : 0);

    /// <summary>Frames of output the input so far can give.</summary>
    public int Available => _count == 0 ? 0 : (int)Math.Max(0, Math.Ceiling(((_ended ? _count : _count - 1) - _position) / _step));

    public void Add(ReadOnlySpan<float> samples)
    {
        int frames = samples.Length / _channels;
        // Frames already passed are dropped before growing.
        int passed = Math.Clamp((int)_position, 0, _count);
        if (passed > 0)
        {
            Array.Copy(_frames, passed * 2, _frames, 0, (_count - passed) * 2);
            _count -= passed;
            _position -= passed;
        }
        if ((_count + frames) * 2 > _frames.Length)
        {
            Array.Resize(ref _frames, Math.Max(_frames.Length * 2, (_count + frames) * 2));
        }

        for (int i = 0; i < frames; i++)
        {
            float left = samples[i * _channels];
            float right = _channels > 1 ? samples[i * _channels + 1] : left;
            _frames[(_count + i) * 2] = left;
            _frames[(_count + i) * 2 + 1] = right;
        }
        _count += frames;
    }

    public void End() => _ended = true;

    /// <summary>Adds up to output.Length / 2 frames into output, times the gain; returns the frames given.</summary>
    public int MixInto(Span<float> output, float gain)
    {
        int frames = output.Length / 2;
        int given = 0;
        for (; given < frames; given++)
        {
            int i = (int)_position;
            double t = _position - i;
            if (i + 1 >= _count && !(_ended && i < _count))
            {
                break;
            }

            // The last frame of an ended stream has nothing after it to lean towards.
            int next = i + 1 < _count ? i + 1 : i;
            output[given * 2] += gain * (float)(_frames[i * 2] * (1 - t) + _frames[next * 2] * t);
            output[given * 2 + 1] += gain * (float)(_frames[i * 2 + 1] * (1 - t) + _frames[next * 2 + 1] * t);
            _position += _step;
        }

        return given;
    }

    /// <summary>All that the input gives, for a whole sound added and ended at once.</summary>
    public float[] ReadAll()
    {
        var all = new float[Available * 2];
        MixInto(all, 1);
        return all;
    }
}
