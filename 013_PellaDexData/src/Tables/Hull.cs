using System;
using System.Buffers.Binary;
using PellaDex.Data.Resources;

namespace PellaDex.Data.Tables;

/// <summary>
/// A hull class: the structure it can stand, the capacity its cargo can hold, and what it
/// costs. Sixteen bytes of integers.
/// </summary>
public sealed record Hull(int Id, int Structure, int Capacity, int Cost)
{
    public const int ClassId = 7108;
    public const int FirstId = 2000;

    public static Hull Parse(int id, ReadOnlySpan<byte> body)
    {
        // The first integer is the class ID 7108. Structure, capacity and cost follow at offsets
        // 4, 8 and 12. Bytes after the first 16 are ignored.
        if (body.Length < 16 || BinaryPrimitives.ReadInt32LittleEndian(body) != ClassId)
            throw new ResourceFormatException("Not a valid hull resource");
        return new(id,
            BinaryPrimitives.ReadInt32LittleEndian(body.Slice(4)),
            BinaryPrimitives.ReadInt32LittleEndian(body.Slice(8)),
            BinaryPrimitives.ReadInt32LittleEndian(body.Slice(12)));
    }
}
