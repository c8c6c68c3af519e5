using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Text;

/// <summary>
/// A strings resource (1005): a three‑field header giving the kind, the count, and the length
/// of the text block, followed by that block. Each string is a length word and that many
/// characters.
/// </summary>
public static class StringList
{
    /// <summary>The strings, in the order they are held.</summary>
    public static IReadOnlyList<string> Parse(ReadOnlySpan<byte> body)
    {
        // The header is three 32-bit fields (12 bytes), and the first must be the kind 1005.
        if (body.Length < 12 || BinaryPrimitives.ReadInt32LittleEndian(body) != ClassIds.StringList)
            throw new ResourceFormatException("Not a valid string list resource");
        int count = BinaryPrimitives.ReadInt32LittleEndian(body[4..]);
        int lengths = BinaryPrimitives.ReadInt32LittleEndian(body[8..]);
        // This keeps the text block inside the body so Slice cannot throw. Any bytes after the
        // block are ignored.
        if (count < 0 || lengths < 0 || lengths > body.Length - 12)
            throw new ResourceFormatException("Not a valid string list resource");

        var text = body.Slice(12, lengths);
        var strings = new string[count];
        int pos = 0;
        for (int i = 0; i < count; i++)
        {
            // Each string is bounds-checked against the text block, not the whole body. Bytes left
            // over after the last string are ignored.
            if (text.Length - pos < 2)
                throw new ResourceFormatException("Not a valid string list resource");
            ushort length = BinaryPrimitives.ReadUInt16LittleEndian(text[pos..]);
            if (text.Length - pos - 2 < length)
                throw new ResourceFormatException("Not a valid string list resource");
            strings[i] = Windows1252.GetString(text.Slice(pos + 2, length));
            pos += 2 + length;
        }
        return strings;
    }
}

/// <summary>
/// The Windows‑1252 code page, with Latin‑1 from 0xA0 up, so every byte round‑trips. The five
/// positions Windows leaves undefined take the control codes they are.
/// </summary>
public static class Windows1252
{
    private static readonly char[] _high =
    [
        '€', '\u0081', '‚', 'ƒ', '„', '…', '†', '‡', 'ˆ', '‰', 'Š', '‹', 'Œ', '\u008D', 'Ž', '\u008F',
        '\u0090', '‘', '’', '“', '”', '•', '–', '—', '˜', '™', 'š', '›', 'œ', '\u009D', 'ž', 'Ÿ'
    ];

    public static string GetString(ReadOnlySpan<byte> bytes) =>
        string.Create(bytes.Length, bytes.ToArray(), static (chars, src) =>
        {
            for (int i = 0; i < src.Length; i++)
            {
                byte b = src[i];
                // Only 0x80–0x9F go through the table. Every other byte is its own Unicode value,
                // e.g. 0xE9 -> 'é'.
                chars[i] = b is >= 0x80 and <= 0x9F ? _high[b - 0x80] : (char)b;
            }
        });

    public static byte? GetByte(char c)
    {
        // These characters map to themselves. Anything else comes from the table, or returns null
        // when no byte encodes it.
        if (c < 0x80 || c is >= '\u00A0' and <= '\u00FF') return (byte)c;
        int high = Array.IndexOf(_high, c);
        return high < 0 ? null : (byte)(0x80 + high);
    }
}
