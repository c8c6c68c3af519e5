// Writes stand-ins for the original game's proprietary files: the packing the stand-in offline
// installer uses. A minimal LZMA encoder that codes every byte as a literal (no matches), which
// any LZMA decoder reads, and LZMA2 streams mixing such chunks with stored ones.
namespace PellaDex.StandIn;

/// <summary>LZMA's range coder, the encoding side of RangeDecoder.</summary>
internal sealed class RangeEncoder(Stream output)
{
    private ulong _low;
    private uint _range = uint.MaxValue;
    private byte _cache;
    private long _cacheSize = 1;

    public void Bit(ref ushort prob, int bit)
    {
        uint bound = (_range >> 11) * prob;
        if (bit == 0)
        {
            _range = bound;
            prob += (ushort)((2048 - prob) >> 5);
        }
        else
        {
            _low += bound;
            _range -= bound;
            prob -= (ushort)(prob >> 5);
        }
        while (_range < 1u << 24)
        {
            _range <<= 8;
            ShiftLow();
        }
    }

    /// <summary>Writes out what the decoder still needs to read the last bits.</summary>
    public void Flush()
    {
        for (int i = 0; i < 5; i++) ShiftLow();
    }

    private void ShiftLow()
    {
        // A carry out of the low 32 bits ripples through the bytes held back in the cache.
        if ((uint)_low < 0xFF000000u || (_low >> 32) != 0)
        {
            byte carry = (byte)(_low >> 32);
            byte temp = _cache;
            do
            {
                output.WriteByte((byte)(temp + carry));
                temp = 0xFF;
            } while (--_cacheSize != 0);
            _cache = (byte)((uint)_low >> 24);
        }
        _cacheSize++;
        _low = (_low & 0x00FFFFFF) << 8;
    }
}

/// <summary>
/// LZMA with lc 3, lp 0, pb 2 (the properties byte 0x5D), every byte a literal. The state stays
/// 0 throughout, so no literal is coded against a match byte.
/// </summary>
public static class LzmaLiterals
{
    public const byte Properties = 0x5D;

    /// <summary>
    /// The range-coded literals of <paramref name="data"/>, with fresh probabilities;
    /// <paramref name="previous"/> and <paramref name="position"/> are the byte before and the
    /// output position since the dictionary was last reset, which the contexts are taken from.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> data, byte previous = 0, long position = 0)
    {
        var output = new MemoryStream();
        var coder = new RangeEncoder(output);
        var isMatch = new ushort[12 * 16];
        var literals = new ushort[0x300 << 3];
        Array.Fill(isMatch, (ushort)1024);
        Array.Fill(literals, (ushort)1024);
        foreach (byte b in data)
        {
            coder.Bit(ref isMatch[(int)(position & 3)], 0);
            int probBase = 0x300 * (previous >> 5);
            int symbol = 1;
            for (int i = 7; i >= 0; i--)
            {
                int bit = (b >> i) & 1;
                coder.Bit(ref literals[probBase + symbol], bit);
                symbol = (symbol << 1) | bit;
            }
            previous = b;
            position++;
        }
        coder.Flush();
        return output.ToArray();
    }

    /// <summary>An LZMA stream as the installer packs one: the properties byte, the dictionary size, then the coded data.</summary>
    public static byte[] Stream(ReadOnlySpan<byte> data) =>
        new Bytes().U8(Properties).I32(1 << 16).Raw(Encode(data)).ToArray();
}

/// <summary>LZMA2 as the installer packs a chunk: the dictionary-size byte, then chunks, then a 0.</summary>
public static class Lzma2
{
    /// <summary>
    /// Alternates LZMA-coded chunks and stored ones of <paramref name="chunk"/> bytes, so both
    /// kinds are read: the first chunk sets the properties and resets the dictionary, a later
    /// coded one resets only the coder's state.
    /// </summary>
    public static byte[] Stream(ReadOnlySpan<byte> data, int chunk = 16 * 1024)
    {
        // Dictionary byte 16: 2 << (16 / 2 + 11), 1 MiB.
        var b = new Bytes().U8(16);
        for (int at = 0, n = 0; at < data.Length; at += chunk, n++)
        {
            var part = data.Slice(at, Math.Min(chunk, data.Length - at));
            if (n % 2 == 1)
            {
                b.U8(2).U8((part.Length - 1) >> 8).U8(part.Length - 1).Raw(part);
                continue;
            }
            var packed = LzmaLiterals.Encode(part, at == 0 ? (byte)0 : data[at - 1], at);
            int control = n == 0 ? 0xE0 : 0xA0;
            b.U8(control | (part.Length - 1) >> 16).U8((part.Length - 1) >> 8).U8(part.Length - 1)
                .U8((packed.Length - 1) >> 8).U8(packed.Length - 1);
            if (n == 0) b.U8(LzmaLiterals.Properties);
            b.Raw(packed);
        }
        return b.U8(0).ToArray();
    }
}

/// <summary>The installer's x86 call filter, the forward direction CallFilter.Undo reverses.</summary>
public static class CallFilterApply
{
    public static void Apply(Span<byte> data)
    {
        for (int start = 0; start < data.Length; start += 0x10000)
        {
            var block = data.Slice(start, Math.Min(0x10000, data.Length - start));
            for (int i = 0; i + 5 <= block.Length;)
            {
                if (block[i] is not (0xE8 or 0xE9)) { i++; continue; }
                i++;
                if (block[i + 3] is 0x00 or 0xFF)
                {
                    uint relative = block[i] | (uint)block[i + 1] << 8 | (uint)block[i + 2] << 16;
                    uint absolute = relative + ((uint)(start + i + 4) & 0xFFFFFF);
                    block[i] = (byte)absolute;
                    block[i + 1] = (byte)(absolute >> 8);
                    block[i + 2] = (byte)(absolute >> 16);
                    if ((relative & 0x800000) != 0) block[i + 3] = (byte)~block[i + 3];
                    i += 4;
                }
            }
        }
    }
}
