/*
 * Plays a one-client session bus for update tests. The constructor binds and listens on a Unix
 * socket and starts Serve in the background. Serve does the EXTERNAL handshake, then answers each
 * message with a method return and logs it under a lock for Calls to copy out. After answering
 * Update it writes the scripted signals in order. The loop ends when the client closes the stream.
 */
using System.Net.Sockets;
using System.Text;
using PellaDex.Host.Update.DBus;

namespace PellaDex.Tests.Update;

/// <summary>A session bus with only the Flatpak portal on it, on a Unix socket: it takes the
/// EXTERNAL login, answers Hello, CreateUpdateMonitor (with <see cref="DBusTests.Monitor"/>) and
/// Update, then sends the Progress signals given, and keeps the calls it was sent.</summary>
sealed class PortalBus : IDisposable
{
    readonly Socket _listener = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
    readonly List<DBusMessage> _calls = [];

    public string Address { get; }

    public PortalBus(string path, params string[] signals)
    {
        // Listening starts before the constructor returns, so a client may connect at once and
        // wait in the backlog until Serve accepts.
        _listener.Bind(new UnixDomainSocketEndPoint(path));
        _listener.Listen();
        Address = "unix:path=" + path;
        _ = Task.Run(() => Serve(signals));
    }

    public List<DBusMessage> Calls { get { lock (_calls) return [.. _calls]; } }

    async Task Serve(string[] signals)
    {
        try
        {
            using var socket = await _listener.AcceptAsync();
            using var stream = new NetworkStream(socket);
            Assert.StartsWith("\0AUTH EXTERNAL ", await Line(stream));
            await stream.WriteAsync("OK 0123456789abcdef0123456789abcdef\r\n"u8.ToArray());
            // Line stops at '\n' and keeps the '\r', hence the expected "BEGIN\r".
            Assert.Equal("BEGIN\r", await Line(stream));
            while (true)
            {
                var head = new byte[16];
                await stream.ReadExactlyAsync(head);
                // The size is the 16-byte fixed header plus the field array length at offset 12,
                // rounded up to 8, plus the body length at offset 4. With fields of 61 bytes and a
                // body of 9: 16 + 61 = 77, (77 + 7) / 8 * 8 = 80, and 80 + 9 = 89.
                var whole = new byte[(16 + BitConverter.ToInt32(head, 12) + 7) / 8 * 8 + BitConverter.ToInt32(head, 4)];
                head.CopyTo(whole, 0);
                await stream.ReadExactlyAsync(whole.AsMemory(16));
                var call = DBusMessage.Read(whole);
                lock (_calls) _calls.Add(call);
                await stream.WriteAsync(call.Member switch
                {
                    "Hello" => Return(call.Serial, "s", ":1.1"),
                    "CreateUpdateMonitor" => Return(call.Serial, "o", DBusTests.Monitor),
                    _ => Return(call.Serial, null, null),
                });
                if (call.Member == "Update")
                    foreach (var signal in signals)
                        await stream.WriteAsync(Convert.FromHexString(signal));
            }
        }
        catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException)
        {
            // The portal's caller hung up.
        }
    }

    static async Task<string> Line(NetworkStream stream)
    {
        var line = new StringBuilder();
        var one = new byte[1];
        // Reading one byte at a time leaves everything after the newline in the stream for the
        // binary message loop; at end of stream it returns what it has.
        while (await stream.ReadAsync(one) == 1 && one[0] != '\n')
            line.Append((char)one[0]);
        return line.ToString();
    }

    /// <summary>A method return to <paramref name="serial"/>, with one value or none.</summary>
    static byte[] Return(uint serial, string? type, string? value)
    {
        var body = new DBusWriter();
        if (value is not null)
            body.String(value);
        var head = new DBusWriter();
        head.Byte((byte)'l');
        // Type 2 is a method return, the flags byte 1 means no reply expected, and the next byte
        // is protocol version 1.
        head.Byte(2);
        head.Byte(1);
        head.Byte(1);
        head.UInt32((uint)body.Length);
        head.UInt32(1000 + serial);
        int lengthAt = head.Length;
        head.UInt32(0);
        head.Pad(8);
        head.Byte(5);
        head.Signature("u");
        head.UInt32(serial);
        if (type is not null)
        {
            head.Pad(8);
            head.Byte(8);
            head.Signature("g");
            head.Signature(type);
        }
        // The field array length is patched once the fields are written, counting the bytes after
        // the length word.
        head.SetUInt32(lengthAt, (uint)(head.Length - lengthAt - 4));
        // The body must start on an 8-byte boundary.
        head.Pad(8);
        return [.. head.ToArray(), .. body.ToArray()];
    }

    public void Dispose() => _listener.Dispose();
}
