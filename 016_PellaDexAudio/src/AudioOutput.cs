using PellaDex.Sdl;

namespace PellaDex.Audio;

/// <summary>
/// The mix into SDL's audio stream on the default playback device, topped up by Pump from the game
/// loop; no callback thread.
/// </summary>
public sealed class AudioOutput : IDisposable
{
    /// <summary>A tenth of a second is kept queued, enough to cover a slow frame.</summary>
    private const int QueuedFrames = Mixer.Rate / 10;
    private const int BytesPerFrame = Mixer.Channels * sizeof(short);

    private nint _stream;
    private short[] _buffer = [];

    /// <summary>Throws InvalidOperationException with SDL's message when no device opens.</summary>
    public AudioOutput()
    {
        if (!Sdl.Sdl.InitSubSystem(InitFlags.Audio))
        {
            throw new InvalidOperationException(Sdl.Sdl.GetError());
        }

        _stream = Sdl.Sdl.OpenAudioDeviceStream(Sdl.Sdl.DefaultPlaybackDevice,
            new Sdl.Sdl.AudioSpec { Format = Sdl.Sdl.AudioS16, Channels = Mixer.Channels, Freq = Mixer.Rate });
        if (_stream == 0 || !Sdl.Sdl.ResumeAudioStreamDevice(_stream))
        {
            throw new InvalidOperationException(Sdl.Sdl.GetError());
        }
    }

    /// <summary>Bytes in SDL's stream not yet played.</summary>
    internal int Queued => Sdl.Sdl.GetAudioStreamQueued(_stream);

    /// <summary>Mixes what the stream lacks of its tenth of a second and hands it to SDL.</summary>
    public void Pump(Mixer mixer)
    {
        if (_stream == 0)
        {
            return;
        }

        int frames = QueuedFrames - Math.Max(0, Queued) / BytesPerFrame;
        if (frames <= 0)
        {
            return;
        }

        if (_buffer.Length < frames * Mixer.Channels)
        {
            _buffer = new short[QueuedFrames * Mixer.Channels];
        }
        Span<short> samples = _buffer.AsSpan(0, frames * Mixer.Channels);
        mixer.Mix(samples);
        Sdl.Sdl.PutAudioStreamData(_stream, samples);
    }

    public void Dispose()
    {
        if (_stream != 0)
        {
            Sdl.Sdl.DestroyAudioStream(_stream);
            _stream = 0;
        }
    }
}
