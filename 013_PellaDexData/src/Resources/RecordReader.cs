using System.Buffers.Binary;
using PellaDex.Data.Text;

namespace PellaDex.Data.Resources;

/// <summary>Walks a table record, which are packed delphi records: little-endian, and no
/// padding between fields. Dynamic strings are a sixteen-bit length followed by the text
/// itself.</summary>
internal ref struct RecordReader(ReadOnlySpan<byte> body, string error)
{
        /// <summary>
        /// Other tables can pass their own error message. This overload uses the technology record
        /// message.
        /// </summary>
        public RecordReader(ReadOnlySpan<byte> body)
                : this(body, error: "Not a valid technology record") {}

        private readonly ReadOnlySpan<byte> _body = body;
        private readonly string _error = error;
        private int _pos;

        public readonly bool AtEnd => _pos == _body.Length;

        public int Int32() => BinaryPrimitives.ReadInt32LittleEndian(Take(sizeof(int)));

        public short Int16() => BinaryPrimitives.ReadInt16LittleEndian(Take(sizeof(short)));

        public byte Byte() => Take(sizeof(byte))[0];

        public double Double() => BinaryPrimitives.ReadDoubleLittleEndian(Take(sizeof(double)));

        /// <summary>A sixteen-bit length, followed by that many Windows-1252 bytes.</summary>
        public string String()
        {
                short length = Int16();

                // A negative length would skip the bounds check in Take and fail in Slice instead.
                // Lengths therefore run from 0 to 32767.
                if (length < 0) {
                        throw new ResourceFormatException(_error);
                }

                return Windows1252.GetString(Take(length));
        }

        private ReadOnlySpan<byte> Take(int n)
        {
                // Subtracting here avoids overflowing _pos + n. A failed read leaves _pos
                // unchanged.
                if (_body.Length - _pos < n) {
                        throw new ResourceFormatException(_error);
                }

                ReadOnlySpan<byte> span = _body.Slice(_pos, n);
                _pos += n;
                return span;
        }
}
