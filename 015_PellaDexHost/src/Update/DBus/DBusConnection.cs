using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PellaDex.Host.Update.DBus;

/// <summary>
/// The one connection to the user's session bus, which is what the portals are reached through.
/// </summary>
internal sealed class DBusConnection : IDisposable
{
    private readonly Socket _socket;
    private readonly NetworkStream _stream;
    private uint _serial;
    /// <summary>
    /// Signals that arrive while CallAsync waits for its reply are queued here, so NextSignalAsync
    /// still sees them in order.
    /// </summary>
    private readonly Queue<DBusMessage> _signals = new();

    private DBusConnection(Socket socket)
    {
        _socket = socket;
        // The stream does not own the socket; Dispose closes both.
        _stream = new NetworkStream(socket, false);
    }

    /// <summary>
    /// The session bus, with its address read from the environment, authenticated and
    /// introduced to the daemon.
    /// </summary>
    public static async Task<DBusConnection> OpenSessionAsync(CancellationToken cancel)
    {
        string address = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS")
            ?? throw new IOException("no D-Bus session bus (DBUS_SESSION_BUS_ADDRESS is not set)");

        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        // If connecting, authenticating or Hello fails, the socket is disposed here; on success
        // the connection owns it.
        try
        {
            await socket.ConnectAsync(EndPoint(address), cancel).ConfigureAwait(false);

            var connection = new DBusConnection(socket);
            await connection.AuthenticateAsync(cancel).ConfigureAwait(false);

            // The daemon answers nothing else until a connection has said Hello.
            await connection.CallAsync("org.freedesktop.DBus", "/org/freedesktop/DBus",
                "org.freedesktop.DBus", "Hello", cancel).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    private static UnixDomainSocketEndPoint EndPoint(string address)
    {
        // An address may list several transports separated by ';'; the first unix entry with a
        // path or abstract key is used and the others are skipped.
        foreach (string part in address.Split(';'))
        {
            if (!part.StartsWith("unix:", StringComparison.Ordinal))
                continue;

            // Values are percent-escaped; splitting at the first '=' only keeps "a=b" whole in
            // "key=a=b", and entries without '=' are dropped.
            Dictionary<string, string> keys = part[5..].Split(',')
                .Select(pair => pair.Split('=', 2))
                .Where(pair => pair.Length == 2)
                .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair[1]), StringComparer.Ordinal);
            if (keys.TryGetValue("path", out string? path))
                return new UnixDomainSocketEndPoint(path);

            // An abstract address, which is a NUL followed by the name.
            if (keys.TryGetValue("abstract", out string? name))
                return new UnixDomainSocketEndPoint("\0" + name);
        }

        throw new IOException("no unix D-Bus address in " + address);
    }

    /// <summary>
    /// <c>EXTERNAL</c>: the identity sent is the user's own uid, its decimal digits in hex.
    /// </summary>
    private async Task AuthenticateAsync(CancellationToken cancel)
    {
        // The uid is the first number after "Uid:". Uid 1000 is sent as the hex of the text
        // "1000", which is "31303030".
        string uid = File.ReadLines("/proc/self/status").First(line => line.StartsWith("Uid:", StringComparison.Ordinal))
            .Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        string identity = Convert.ToHexString(Encoding.ASCII.GetBytes(uid)).ToLowerInvariant();

        // The leading NUL byte has to come before any authentication command.
        await _stream.WriteAsync(Encoding.ASCII.GetBytes("\0AUTH EXTERNAL " + identity + "\r\n"), cancel).ConfigureAwait(false);
        string reply = await ReadLineAsync(cancel).ConfigureAwait(false);
        // Any reply other than OK, such as REJECTED, ends the attempt.
        if (!reply.StartsWith("OK", StringComparison.Ordinal))
            throw new IOException("D-Bus did not accept this user: " + reply);

        // From here on the wire is messages, never another line of text.
        await _stream.WriteAsync(Encoding.ASCII.GetBytes("BEGIN\r\n"), cancel).ConfigureAwait(false);
    }

    private async Task<string> ReadLineAsync(CancellationToken cancel)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        // Bytes are read one at a time so nothing past the line is consumed; the binary messages
        // that follow BEGIN stay in the stream.
        while (await _stream.ReadAsync(one, cancel).ConfigureAwait(false) == 1)
        {
            if (one[0] == '\n')
                return line.ToString().TrimEnd('\r');
            line.Append((char)one[0]);
        }
        throw new IOException("the D-Bus connection closed");
    }

    /// <summary>
    /// Sends a method call and waits for its answer, keeping any signal which came in
    /// between for <see cref="NextSignalAsync"/>.
    /// </summary>
    public async Task<List<object?>> CallAsync(
        string destination, string path, string iface, string member, CancellationToken cancel,
        params string?[] args)
    {
        // The pre-increment makes the first serial 1, because zero is not a valid serial.
        uint serial = ++_serial;
        await _stream.WriteAsync(Call(serial, destination, path, iface, member, args), cancel).ConfigureAwait(false);

        while (true)
        {
            DBusMessage message = await ReceiveAsync(cancel).ConfigureAwait(false);
            if (message.Kind == DBusMessage.Kinds.Signal)
            {
                _signals.Enqueue(message);
                continue;
            }
            // Replies to other serials and any other message not meant for this call are dropped.
            if (message.ReplySerial != serial)
                continue;

            return message.Kind == DBusMessage.Kinds.Error
                ? throw new IOException(message.ErrorName + (message.Body.FirstOrDefault() is string explained ? ": " + explained : ""))
                : message.Body;
        }
    }

    public async Task<DBusMessage> NextSignalAsync(CancellationToken cancel)
    {
        if (_signals.TryDequeue(out DBusMessage message))
            return message;

        while (true)
        {
            message = await ReceiveAsync(cancel).ConfigureAwait(false);
            if (message.Kind == DBusMessage.Kinds.Signal)
                return message;
        }
    }

    /// <summary>A little-endian method call, with string and empty-dictionary arguments.</summary>
    internal static byte[] Call(uint serial, string destination, string path, string iface, string member, string?[] args)
    {
        var body = new DBusWriter();
        var signature = new StringBuilder();
        foreach (string? one in args)
        {
            // A null argument is sent as an empty a{sv} dictionary.
            if (one is null)
            {
                body.EmptyDictionary();
                signature.Append("a{sv}");
                continue;
            }
            body.String(one);
            signature.Append('s');
        }

        byte[] arguments = body.ToArray();

        // Little-endian, a method call, no flags, version 1, the body's length, the
        // serial, then the fields, whose own length is filled in once they are written.
        var header = new DBusWriter();
        void Field(byte code, char type, string value)
        {
            // Every header field starts on an 8-byte boundary.
            header.Pad(8);
            header.Byte(code);
            header.Signature(type.ToString());
            if (type == 'g')
            {
                // A signature's length is a single byte, so it takes no padding.
                header.Signature(value);
                return;
            }
            header.String(value);
        }

        header.Byte((byte)'l');
        header.Byte(1);
        header.Byte(0);
        header.Byte(1);
        header.UInt32((uint)arguments.Length);
        header.UInt32(serial);

        // The length of the fields is not known until they are written, so a zero is left here and
        // overwritten below.
        int lengthAt = header.Length;
        header.UInt32(0);
        int fieldsAt = header.Length;

        Field(1, 'o', path);
        Field(2, 's', iface);
        Field(3, 's', member);
        Field(6, 's', destination);
        // A call with no arguments sends no signature field.
        if (signature.Length > 0)
            Field(8, 'g', signature.ToString());

        header.SetUInt32(lengthAt, (uint)(header.Length - fieldsAt));
        // The body has to begin on an 8-byte boundary after the header.
        header.Pad(8);

        byte[] all = header.ToArray();
        byte[] message = new byte[all.Length + arguments.Length];
        all.CopyTo(message, 0);
        arguments.CopyTo(message, all.Length);
        return message;
    }

    /// <summary>
    /// Reads one whole message: the fixed sixteen bytes, then the header fields padded to
    /// eight, then the body.
    /// </summary>
    private async Task<DBusMessage> ReceiveAsync(CancellationToken cancel)
    {
        byte[] fixedPart = new byte[16];
        await _stream.ReadExactlyAsync(fixedPart, cancel).ConfigureAwait(false);
        int bodyLength = BitConverter.ToInt32(fixedPart, 4);
        int fieldsLength = BitConverter.ToInt32(fixedPart, 12);
        // The header is padded up to eight bytes: 35 bytes of fields give (16 + 35 + 7) / 8 * 8 =
        // 56.
        int headerLength = (16 + fieldsLength + 7) / 8 * 8;

        byte[] whole = new byte[headerLength + bodyLength];
        Array.Copy(fixedPart, whole, 16);
        // The first sixteen bytes are already in place, so only what follows them is read.
        await _stream.ReadExactlyAsync(whole.AsMemory(16), cancel).ConfigureAwait(false);
        return DBusMessage.Read(whole);
    }

    public void Dispose()
    {
        _stream.Dispose();
        _socket.Dispose();
    }
}
