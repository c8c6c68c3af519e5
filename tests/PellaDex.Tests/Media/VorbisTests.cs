/*
 * Checks VorbisDecoder and WavReader against ffmpeg's own decode of sounds that SoundTools makes
 * at test time, so ffmpeg and oggenc must be on the PATH. Decoded samples are compared one by one
 * within a tolerance, and the refusals are checked by their exact exception messages.
 */
using PellaDex.Media.Vorbis;
using PellaDex.Media.Wav;

namespace PellaDex.Tests.Media;

// The sounds are made at test time with ffmpeg and oggenc (see SoundTools).
public class VorbisTests
{
    /// <summary>
    /// Read returns chunks of interleaved floats until null marks the end of the stream, and the
    /// chunks are joined in order.
    /// </summary>
    static float[] DecodeAll(VorbisDecoder decoder)
    {
        var all = new List<float>();
        for (float[]? chunk; (chunk = decoder.Read()) != null; ) all.AddRange(chunk);
        return all.ToArray();
    }

    [Fact]
    public void Oggenc_file_decodes_to_ffmpegs_pcm()
    {
        string folder = SoundTools.Folder();
        // A tone under noise, stereo: long and short blocks, both channels coupled.
        string wav = SoundTools.Wav(folder, "in.wav",
            "aevalsrc=0.4*sin(2*PI*440*t)+0.1*random(0)|0.3*random(1)+0.2*sin(2*PI*3000*t):d=1.5:s=44100", 44100, 2);
        string ogg = SoundTools.Ogg(folder, "in.ogg", wav);

        var decoder = new VorbisDecoder(File.ReadAllBytes(ogg));
        float[] mine = DecodeAll(decoder);
        float[] ffmpeg = SoundTools.FfmpegDecode(ogg);

        // Channels and SampleRate are known from the headers, before or after reading, and must
        // match the stereo 44100 Hz source.
        Assert.Equal((2, 44100), (decoder.Channels, decoder.SampleRate));
        // The counts must match exactly: the same number of interleaved samples, with nothing
        // dropped or padded at either end.
        Assert.Equal(ffmpeg.Length, mine.Length);
        // A peak above 0.1 in the reference rules out passing on silence, where any decoder would
        // match.
        Assert.True(ffmpeg.Max(Math.Abs) > 0.1f);
        // Every sample must be within 1e-4 of ffmpeg's value, including those across block-size
        // changes and coupled channels.
        Assert.True(mine.Zip(ffmpeg, (a, b) => Math.Abs(a - b)).Max() < 1e-4f);
    }

    [Fact]
    public void Bad_streams_are_refused_with_the_readers_message()
    {
        string folder = SoundTools.Folder();
        // A short mono sine at 22050 Hz keeps the file small, so a byte ten from the end falls
        // inside the last page.
        string wav = SoundTools.Wav(folder, "in.wav", "sine=frequency=300:duration=1", 22050, 1);
        byte[] ogg = File.ReadAllBytes(SoundTools.Ogg(folder, "in.ogg", wav));

        // A byte changed in the last page breaks its checksum; the packets before it still decode.
        ogg[^10] ^= 0x55;
        // The constructor succeeds because the headers sit in earlier pages; the damage only shows
        // while reading.
        var decoder = new VorbisDecoder(ogg);
        var damaged = Assert.Throws<InvalidDataException>(() => DecodeAll(decoder));
        Assert.Equal("Damaged Ogg file", damaged.Message);

        // An Ogg stream of another codec.
        string opus = Path.Combine(folder, "in.opus");
        SoundTools.Run("ffmpeg", "-v", "error", "-y", "-i", wav, "-c:a", "libopus", "-f", "ogg", opus);
        // A stream of another codec is refused in the constructor, before any Read call.
        var other = Assert.Throws<InvalidDataException>(() => new VorbisDecoder(File.ReadAllBytes(opus)));
        Assert.Equal("Not an Ogg Vorbis stream", other.Message);
    }

    [Fact]
    public void Wav_reader_takes_8_and_16_bit_pcm_and_refuses_the_rest()
    {
        string folder = SoundTools.Folder();
        // pcm_u8 writes unsigned 8-bit samples, which the reader has to map to floats centred on
        // zero.
        string eightPath = SoundTools.Wav(folder, "8.wav", "sine=frequency=500:duration=0.1", 11025, 1, "pcm_u8");
        string sixteenPath = SoundTools.Wav(folder, "16.wav", "sine=frequency=500:duration=0.1", 22050, 2);
        var eight = WavReader.Read(File.ReadAllBytes(eightPath));
        var sixteen = WavReader.Read(File.ReadAllBytes(sixteenPath));

        Assert.Equal((11025, 1), (eight.SampleRate, eight.Channels));
        Assert.Equal((22050, 2), (sixteen.SampleRate, sixteen.Channels));
        // The same samples as ffmpeg reads, to a step of each depth.
        float[] eightRef = SoundTools.FfmpegDecode(eightPath), sixteenRef = SoundTools.FfmpegDecode(sixteenPath);
        Assert.Equal(eightRef.Length, eight.Samples.Length);
        Assert.Equal(sixteenRef.Length, sixteen.Samples.Length);
        // The tolerances are one step of each depth: 1/128 for 8-bit samples and 1/32768 for
        // 16-bit ones.
        Assert.True(eight.Samples.Zip(eightRef, (x, y) => Math.Abs(x - y)).Max() <= 1 / 128f);
        Assert.True(sixteen.Samples.Zip(sixteenRef, (x, y) => Math.Abs(x - y)).Max() <= 1 / 32768f);
        Assert.True(sixteen.Samples.Max() > 0.05f);

        // adpcm_ms is a compressed WAVE format, so the reader must refuse it even though the RIFF
        // container is valid.
        string adpcm = SoundTools.Wav(folder, "adpcm.wav", "sine=frequency=500:duration=0.1", 22050, 1, "adpcm_ms");
        Assert.Equal("Only uncompressed PCM WAVE files are supported",
            Assert.Throws<InvalidDataException>(() => WavReader.Read(File.ReadAllBytes(adpcm))).Message);
        // Replacing "adpcm" in the path turns adpcm.wav into 8.wav, whose Ogg encoding has no RIFF
        // header and is refused as not a WAVE file.
        Assert.Equal("Not a WAVE file",
            Assert.Throws<InvalidDataException>(() => WavReader.Read(File.ReadAllBytes(SoundTools.Ogg(folder, "in.ogg", adpcm.Replace("adpcm", "8"))))).Message);
    }
}
