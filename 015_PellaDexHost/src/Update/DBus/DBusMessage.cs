/*
 * Turns one raw little-endian D-Bus message into a record: the fixed header bytes, then the array
 * of header fields, then the body, decoded with the signature that one of those fields carries.
 * One DBusReader does every read, so alignment is counted from the message's first byte.
 */
namespace PellaDex.Host.Update.DBus;

// One D-Bus message: a method call out, its reply back, signals in between.
internal sealed record DBusMessage(
    DBusMessage.Kinds Kind,
    uint Serial,
    uint ReplySerial,
    string Path,
    string Interface,
    string Member,
    string ErrorName,
    List<object> Body)
{
    public enum Kinds : byte { Invalid, MethodCall, MethodReturn, Error, Signal }

    // Only little-endian messages are read.
    public static DBusMessage Read(byte[] data)
    {
        if (data[0] != (byte)'l') // byte order: l-ittle, B-ig
            throw new InvalidDataException("big-endian D-Bus messages are not read here");

        // Starting at 1 skips the byte-order mark but keeps offsets absolute, so padding lines up
        // with the message start.
        var reader = new DBusReader(data, 1);
        var kind = (Kinds)reader.Byte();
        reader.Byte(); // flags
        reader.Byte(); // version
        var bodyLength = (int)reader.UInt32();
        var serial = reader.UInt32();
        // Each field comes back as a two-item object[]: its code widened to long, then the
        // variant's value.
        var fields = (List<object>)reader.Values("a(yv)")[0];

        uint replySerial = 0;
        var path = "";
        var interfaceName = "";
        var member = "";
        var errorName = "";
        var signature = "";

        foreach (var field in fields.Cast<object[]>())
        {
            var value = field[1];
            switch ((long)field[0])
            {
                case 1: path = (string)value; break;
                case 2: interfaceName = (string)value; break;
                case 3: member = (string)value; break;
                case 4: errorName = (string)value; break;
                // Field 5 is a uint on the wire, but the reader boxes it as long, so it is unboxed
                // as long first.
                case 5: replySerial = (uint)(long)value; break;
                case 8: signature = (string)value; break;
            }
        }

        reader.Pad(8);
        var body = bodyLength > 0 && signature.Length > 0
            ? reader.Values(signature)
            : [];

        return new DBusMessage(kind, serial, replySerial, path, interfaceName, member, errorName, body);
    }
}
