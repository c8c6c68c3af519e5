/*
 * Decodes a preferences file into an ordered list of key/value pairs, where each value is a
 * string, an int or a bool according to its type code. Parse walks a single cursor through the
 * bytes and passes it by ref to the three readers, which each bounds-check before reading and
 * advance it past what they consume.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using PellaDex.Data.Resources;
using PellaDex.Data.Text;

namespace PellaDex.Data.Tables;

/// <summary>
/// The preferences file: a "II" header and a count, then that many entries of a length‑prefixed
/// key, a type code, and a value — a string for type 2, an integer for type 3, a boolean byte
/// for type 8.
/// </summary>
public static class Preferences
{
    private const int StringType = 2, IntType = 3, FlagType = 8;

    public static IReadOnlyList<KeyValuePair<string, object>> Parse(ReadOnlySpan<byte> file)
    {
        if (file.Length < 6 || file[0] != (byte)'I' || file[1] != (byte)'I')
            throw new ResourceFormatException("Not a valid preferences file");
        // The count is not checked against the file size; a truncated file fails in a reader, and
        // a negative count runs no iterations and then fails the length check below unless the
        // file is only the header.
        int count = BinaryPrimitives.ReadInt32LittleEndian(file[2..]);
        int pos = 6;
        var entries = new List<KeyValuePair<string, object>>();
        for (int i = 0; i < count; i++)
        {
            string key = ReadString(file, ref pos);
            int type = ReadInt32(file, ref pos);
            object value = type switch
            {
                StringType => ReadString(file, ref pos),
                IntType => ReadInt32(file, ref pos),
                FlagType => ReadByte(file, ref pos) != 0,
                _ => throw new ResourceFormatException("Not a valid preferences file")
            };
            entries.Add(new(key, value));
        }
        // Trailing bytes after the last entry are rejected.
        if (pos != file.Length)
            throw new ResourceFormatException("Not a valid preferences file");
        return entries;
    }

    private static string ReadString(ReadOnlySpan<byte> file, ref int pos)
    {
        if (file.Length - pos < 2) throw new ResourceFormatException("Not a valid preferences file");
        ushort length = BinaryPrimitives.ReadUInt16LittleEndian(file[pos..]);
        // The length word is unsigned, so a string holds up to 65535 bytes; the key "ab" is stored
        // as 02 00 61 62 and moves pos by 4.
        if (file.Length - pos - 2 < length) throw new ResourceFormatException("Not a valid preferences file");
        string value = Windows1252.GetString(file.Slice(pos + 2, length));
        pos += 2 + length;
        return value;
    }

    private static int ReadInt32(ReadOnlySpan<byte> file, ref int pos)
    {
        if (file.Length - pos < 4) throw new ResourceFormatException("Not a valid preferences file");
        int value = BinaryPrimitives.ReadInt32LittleEndian(file[pos..]);
        pos += 4;
        return value;
    }

    private static byte ReadByte(ReadOnlySpan<byte> file, ref int pos)
    {
        if (file.Length - pos < 1) throw new ResourceFormatException("Not a valid preferences file");
        return file[pos++];
    }
}
