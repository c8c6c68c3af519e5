using System.IO.Compression;

namespace PellaDex.Net.State;

/// <summary>
/// The two things that can be done with a stretch of the saved game, both of them bitwise and both
/// deterministic: the same input always yields the same output.
/// </summary>
public static class StateDiff
{
    /// <summary>
    /// What turns <paramref name="before"/> into <paramref name="state"/>: the two XOR'd together, and most of
    /// a step that changed nothing is then zeros. XOR being its own inverse is what lets the receiver undo it
    /// against the same earlier state.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> state, ReadOnlySpan<byte> before)
    {
        byte[] body = state.ToArray();
        // For example, a 10-byte state against an 8-byte before XORs the first 8 bytes and keeps
        // the last 2 as they are.
        int common = Math.Min(body.Length, before.Length);
        for (int i = 0; i < common; i++) body[i] ^= before[i];

        // Anything past the shorter of the two runs on its own, and DEFLATE turns the zeros into almost nothing.
        using MemoryStream compressed = new();
        using (DeflateStream deflate = new(compressed, CompressionLevel.Fastest, leaveOpen: true)) deflate.Write(body);
        return compressed.ToArray();
    }

    /// <summary>
    /// length must be the unpacked size of the original state, since the DEFLATE stream does not
    /// carry it. ReadExactly throws if the payload holds fewer bytes.
    /// </summary>
    public static byte[] Decode(byte[] payload, int length, ReadOnlySpan<byte> before)
    {
        if (length < 0 || length > NetProtocol.MaxMessage) throw new InvalidDataException("A message from the other end was too large.");
        byte[] body = new byte[length];
        using (DeflateStream deflate = new(new MemoryStream(payload), CompressionMode.Decompress)) deflate.ReadExactly(body);
        int common = Math.Min(length, before.Length);
        // This undoes Encode only when before is, byte for byte, the state the sender used.
        for (int i = 0; i < common; i++) body[i] ^= before[i];
        return body;
    }
}
