using System;
using System.Buffers.Binary;
using System.IO;

namespace PellaDex.Media.Wav;

// One sound read whole: float PCM, interleaved.
public sealed record PcmSound(int SampleRate, int Channels, float[] Samples);

// RIFF WAVE files of uncompressed PCM, 8-bit unsigned or 16-bit signed, as the game's sounds are.
public static class WavReader
{
    public static PcmSound Read(byte[] file)
    {
        if (file.Length < 12 || !file.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !file.AsSpan(8, 4).SequenceEqual("WAVE"u8))
        {
            throw new InvalidDataException(Strings.NotWav);
        }

        int channels = 0, rate = 0, bits = 0;
        int pos = 12;
        // Chunks are walked in order, each padded to an even length; "fmt " must come before "data".
        while (pos + 8 <= file.Length)
        {
            int size = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(pos + 4));
            int body = pos + 8;
            if (size < 0 || size > file.Length - body)
            {
                // A data chunk longer than the file is taken as far as the file goes.
                if (!file.AsSpan(pos, 4).SequenceEqual("data"u8))
                {
                    throw new InvalidDataException(Strings.BadWav);
                }
                size = file.Length - body;
            }

            if (file.AsSpan(pos, 4).SequenceEqual("fmt "u8))
            {
                if (size < 16)
                {
                    throw new InvalidDataException(Strings.BadWav);
                }
                if (BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body)) != 1)
                {
                    throw new InvalidDataException(Strings.NotPcm);
                }
                channels = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(file.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(body + 14));
                if (bits is not 8 and not 16)
                {
                    throw new InvalidDataException(Strings.NotPcm);
                }
                if (channels == 0 || rate <= 0)
                {
                    throw new InvalidDataException(Strings.BadWav);
                }
            }
            else if (file.AsSpan(pos, 4).SequenceEqual("data"u8))
            {
                if (channels == 0)
                {
                    throw new InvalidDataException(Strings.BadWav);
                }
                return new PcmSound(rate, channels, Samples(file.AsSpan(body, size), bits, channels));
            }

            pos = body + size + (size & 1);
        }

        throw new InvalidDataException(Strings.BadWav);
    }

    private static float[] Samples(ReadOnlySpan<byte> data, int bits, int channels)
    {
        int bytes = bits / 8;
        // A trailing part frame is dropped.
        int count = data.Length / (bytes * channels) * channels;
        var samples = new float[count];
        for (int i = 0; i < count; i++)
        {
            samples[i] = bits == 8
                ? (data[i] - 128) / 128f
                : BinaryPrimitives.ReadInt16LittleEndian(data.Slice(i * 2)) / 32768f;
        }

        return samples;
    }
}
