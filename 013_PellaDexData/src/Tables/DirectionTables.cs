/*
 * Copies two 360-entry double tables, sine and cosine by degree, out of a Windows PE executable
 * and round-trips them through TOML text. FromExecutable turns each fixed virtual address into a
 * file offset via the section table and reads little-endian doubles there. Format writes each
 * value so that FromToml parses back the same doubles.
 */
using PellaDex.Data.Toml;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PellaDex.Data.Tables;

/// <summary>
/// Sine and cosine by degree, two 360‑double tables at fixed addresses in the executable.
/// </summary>
public sealed record DirectionTables(IReadOnlyList<double> Sin, IReadOnlyList<double> Cos)
{
    public const int Degrees = 360;
    private const uint SinAddress = 0x004CD4A0;
    private const uint CosAddress = 0x004CDFE0;

    public static DirectionTables FromExecutable(byte[] exe) =>
        new(ReadDoubles(exe, SinAddress), ReadDoubles(exe, CosAddress));

    public string ToToml()
    {
        var toml = new StringBuilder("# Sine and cosine by whole degree, copied from the original executable.\n");
        toml.Append("sin = [").Append(string.Join(", ", Sin.Select(Format))).Append("]\n");
        toml.Append("cos = [").Append(string.Join(", ", Cos.Select(Format))).Append("]\n");
        return toml.ToString();
    }

    public static DirectionTables FromToml(string text)
    {
        var doc = TomlReader.Parse(text);
        return new DirectionTables(Numbers(doc, "sin"), Numbers(doc, "cos"));
    }

    // R round‑trips an IEEE double exactly, and TOML needs the decimal point.
    private static string Format(double v)
    {
        string s = v.ToString("R", CultureInfo.InvariantCulture);
        return s.Contains('.', StringComparison.Ordinal) || s.Contains('E', StringComparison.Ordinal) ? s : s + ".0";
    }

    public const string FileName = "directions.toml";

    private static double[] Numbers(Dictionary<string, object> doc, string key)
    {
        // The array must hold exactly Degrees elements; a missing key, a value that is not an
        // array, or any other length raises FormatException.
        if (!doc.TryGetValue(key, out var v) || v is not List<object> { Count: Degrees } xs)
            throw new FormatException($"TOML value '{key}' is missing or has the wrong type");
        // A TOML number without a decimal point comes back as a long and is widened to double; any
        // other element type fails the unbox with InvalidCastException.
        return xs.Select(o => o switch { double d => d, _ => (long)o }).ToArray();
    }

    private static double[] ReadDoubles(byte[] exe, uint address)
    {
        int offset = FileOffset(exe, address);
        var result = new double[Degrees];
        for (int i = 0; i < Degrees; i++)
            result[i] = BinaryPrimitives.ReadDoubleLittleEndian(exe.AsSpan(offset + i * 8, 8));
        return result;
    }

    private static int FileOffset(byte[] exe, uint address)
    {
        // The dword at 0x3C holds the offset of the PE signature; past its four bytes, pe + 6 is
        // the section count, pe + 20 the optional-header size and pe + 24 + 28 the 32-bit image
        // base.
        int pe = BinaryPrimitives.ReadInt32LittleEndian(exe.AsSpan(0x3C));
        ushort sections = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(pe + 6));
        ushort optionalSize = BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(pe + 20));
        uint imageBase = BinaryPrimitives.ReadUInt32LittleEndian(exe.AsSpan(pe + 24 + 28));
        int table = pe + 24 + optionalSize;

        uint rva = address - imageBase;
        for (int i = 0; i < sections; i++)
        {
            var section = exe.AsSpan(table + i * 40, 40);
            uint virtualAddress = BinaryPrimitives.ReadUInt32LittleEndian(section[12..]);
            uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(section[16..]);
            uint rawPointer = BinaryPrimitives.ReadUInt32LittleEndian(section[20..]);
            // 2880 is 360 eight-byte doubles, so a section matches only if the whole table lies in
            // its raw data; each section header is 40 bytes, with virtual address, raw size and
            // raw pointer at 12, 16 and 20.
            if (rva >= virtualAddress && rva + 2880 <= virtualAddress + rawSize)
                return checked((int)(rawPointer + rva - virtualAddress));
        }
        throw new FormatException("The game executable does not hold the expected data");
    }
}
