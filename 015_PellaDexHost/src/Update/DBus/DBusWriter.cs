using System.Text;

namespace PellaDex.Host.Update.DBus;

// The writing side of the D-Bus wire format: little-endian values, each
// aligned to its own size.
internal sealed class DBusWriter
{
    private readonly List<byte> _bytes = [];

    public int Length => _bytes.Count;

    public byte[] ToArray() => _bytes.ToArray();

    public void Pad(int alignment)
    {
        while (_bytes.Count % alignment != 0)
            _bytes.Add(0);
    }

    public void Byte(byte value) => _bytes.Add(value);

    /// <summary>
    /// Alignment is relative to this writer's first byte, so the writer has to start at the start
    /// of a message.
    /// </summary>
    public void UInt32(uint value)
    {
        Pad(4);
        _bytes.AddRange(BitConverter.GetBytes(value));
    }

    public void String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        UInt32((uint)bytes.Length);
        _bytes.AddRange(bytes);
        _bytes.Add(0);
    }

    public void Signature(string value)
    {
        // One length byte, the characters, then a NUL, with no padding before it.
        _bytes.Add((byte)value.Length);
        _bytes.AddRange(Encoding.ASCII.GetBytes(value));
        _bytes.Add(0);
    }

    public void EmptyDictionary()
    {
        UInt32(0); // empty
        // The padding before the first entry is written even with no entries. The length of 0 does
        // not count it.
        Pad(8);    // a dict entry lines up on an 8-boundary
    }

    /// <summary>
    /// Overwrites four bytes already written, such as a length known only later. at + 3 must lie
    /// inside the buffer.
    /// </summary>
    public void SetUInt32(int at, uint value)
    {
        var bytes = BitConverter.GetBytes(value);
        for (var i = 0; i < 4; i++)
            _bytes[at + i] = bytes[i];
    }
}
