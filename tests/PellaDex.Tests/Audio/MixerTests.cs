using System.Runtime.InteropServices;
using PellaDex.Audio;
using PellaDex.Tests.Media;

namespace PellaDex.Tests.Audio;

// The sound files are made at test time with ffmpeg and oggenc (see SoundTools), in the Sound and
// MUSIC layout the host reads them from.
public class MixerTests
{
    const int ButtonIn = 32000, SpeciesLoop = 45000, NewContact = 36500;

    static readonly string Folder = MakeFolder();

    static string MakeFolder()
    {
        string folder = SoundTools.Folder();
        Directory.CreateDirectory(Path.Combine(folder, "Sound", "BUTTONS", "CLICKS"));
        Directory.CreateDirectory(Path.Combine(folder, "Sound", "SPECIES", "AMBIENCE"));
        Directory.CreateDirectory(Path.Combine(folder, "Sound", "Voices"));
        Directory.CreateDirectory(Path.Combine(folder, "MUSIC"));
        SoundTools.Wav(folder, "Sound/BUTTONS/CLICKS/BTNIN.WAV", "sine=frequency=1000:duration=0.05:sample_rate=22050", 22050, 1, "pcm_u8");
        SoundTools.Wav(folder, "Sound/SPECIES/AMBIENCE/SPECAMB.WAV", "sine=frequency=200:duration=0.1:sample_rate=22050", 22050, 1);
        SoundTools.Wav(folder, "Sound/Voices/IncomingTrans.WAV", "sine=frequency=600:duration=0.5:sample_rate=22050", 22050, 1);
        // The screens' track 3 and the battle track 4, told apart by pitch.
        SoundTools.Ogg(folder, "MUSIC/Track03.ogg", SoundTools.Wav(folder, "t3.wav", "sine=frequency=440:duration=1", 44100, 2));
        SoundTools.Ogg(folder, "MUSIC/Track04.ogg", SoundTools.Wav(folder, "t4.wav", "sine=frequency=1500:duration=1", 44100, 2));
        return folder;
    }

    // Case-blind lookup under the folder, as the host's SoundFiles does.
    static byte[]? Read(string under, string path)
    {
        string root = Path.Combine(Folder, under);
        string? file = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .FirstOrDefault(f => string.Equals(Path.GetRelativePath(root, f), path, StringComparison.OrdinalIgnoreCase));
        return file == null ? null : File.ReadAllBytes(file);
    }

    static Mixer NewMixer() => new(new SoundBank(path => Read("Sound", path)),
        new MusicPlayer(new OggMusicSource(track => Read("MUSIC", $"track{track:00}.ogg"))));

    /// <summary>The next seconds of the mix, left channel, as floats.</summary>
    internal static float[] Take(Mixer mixer, double seconds)
    {
        var samples = new short[(int)(seconds * Mixer.Rate) * 2];
        mixer.Mix(samples);
        return samples.Where((_, i) => i % 2 == 0).Select(s => s / 32768f).ToArray();
    }

    internal static double Rms(float[] x) => Math.Sqrt(x.Sum(v => (double)v * v) / x.Length);

    // The pitch by counting sign changes.
    internal static double Pitch(float[] x, double seconds) => x.Zip(x.Skip(1), (a, b) => a < 0 != b < 0 ? 1 : 0).Sum() / 2.0 / seconds;

    [Fact]
    public void A_buttons_sound_plays_once()
    {
        var mixer = NewMixer();
        mixer.Play(ButtonIn);
        float[] heard = Take(mixer, 0.05);
        Assert.InRange(Pitch(heard, 0.05), 900, 1100);
        // ffmpeg's sine is an eighth of full scale.
        Assert.InRange(heard.Max(), 0.1f, 0.15f);
        Assert.Equal(0, Rms(Take(mixer, 0.05)), 3);
        // An id with no file plays nothing.
        mixer.Play(12345);
        Assert.Equal(0, Rms(Take(mixer, 0.05)));
    }

    [Fact]
    public void A_looping_sound_plays_until_stopped()
    {
        var mixer = NewMixer();
        mixer.Play(SpeciesLoop, loop: true);
        Take(mixer, 0.35);
        Assert.InRange(Pitch(Take(mixer, 0.2), 0.2), 180, 220);
        mixer.Stop(SpeciesLoop);
        Assert.Equal(0, Rms(Take(mixer, 0.1)));
    }

    [Fact]
    public void Music_follows_the_screen_and_the_battles()
    {
        var mixer = NewMixer();
        mixer.RequestMusic(3);
        Assert.InRange(Pitch(Take(mixer, 0.5), 0.5), 420, 460);
        mixer.BattleMusic(true);
        mixer.BattleMusic(true);
        Assert.InRange(Pitch(Take(mixer, 0.5), 0.5), 1450, 1550);
        // The first of two battles ending leaves the battle music on.
        mixer.BattleMusic(false);
        Assert.InRange(Pitch(Take(mixer, 0.5), 0.5), 1450, 1550);
        mixer.BattleMusic(false);
        // Back to the screen's track, which loops past its one second.
        Take(mixer, 1.2);
        Assert.InRange(Pitch(Take(mixer, 0.5), 0.5), 420, 460);
        Assert.True(Rms(Take(mixer, 1)) > 0.05);
    }

    [Fact]
    public void Volumes_scale_effects_voices_and_music_apart()
    {
        double Level(int fx, int voice, int music, Action<Mixer> start)
        {
            var mixer = NewMixer();
            mixer.SetVolumes(fx, voice, music);
            start(mixer);
            return Rms(Take(mixer, 0.04));
        }

        double full = Level(127, 127, 127, m => m.Play(ButtonIn));
        Assert.InRange(Level(32, 127, 127, m => m.Play(ButtonIn)) / full, 0.24, 0.26);
        Assert.Equal(full, Level(127, 0, 0, m => m.Play(ButtonIn)), 4);
        Assert.Equal(0, Level(127, 0, 127, m => m.Play(NewContact)));
        Assert.True(Level(0, 127, 0, m => m.Play(NewContact)) > 0.05);
        Assert.Equal(0, Level(127, 127, 0, m => m.RequestMusic(3)));
        Assert.True(Level(0, 0, 64, m => m.RequestMusic(3)) > 0.02);
    }

    [Fact]
    public void Movie_sound_is_queued_and_cleared()
    {
        var mixer = NewMixer();
        // A second of 48 kHz stereo at 700 Hz, as MovieDecoder gives it.
        float[] chunk = new float[48000 * 2];
        for (int i = 0; i < 48000; i++) chunk[i * 2] = chunk[i * 2 + 1] = 0.25f * MathF.Sin(2 * MathF.PI * 700 * i / 48000);
        mixer.QueueMovie(chunk, 48000, 2);
        Assert.InRange(Pitch(Take(mixer, 0.3), 0.3), 680, 720);
        mixer.ClearMovie();
        Assert.Equal(0, Rms(Take(mixer, 0.1)));
    }

    [DllImport("libc", EntryPoint = "setenv")]
    static extern int SetEnv(string name, string value, int overwrite);

    [Fact]
    public void The_mix_reaches_SDLs_audio_stream()
    {
        // SDL reads the process's own environment, which Environment.SetEnvironmentVariable does not change.
        SetEnv("SDL_AUDIO_DRIVER", "dummy", 0);
        var mixer = NewMixer();
        mixer.Play(ButtonIn);
        using var output = new AudioOutput();
        output.Pump(mixer);
        // A tenth of a second went to SDL, so the 50 ms button sound is used up.
        Assert.InRange(output.Queued, 1, Mixer.Rate / 10 * 4);
        Assert.Equal(0, Rms(Take(mixer, 0.05)));
    }
}
