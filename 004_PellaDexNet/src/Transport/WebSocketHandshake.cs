using System.Net.WebSockets;
using System.Text;

namespace PellaDex.Net.Transport;

/// <summary>
/// Reads the first request on an accepted connection and decides what it is. A WebSocket arrives announcing an
/// upgrade and is upgraded; anything else is answered with a short plain-text reply, so that browsing the port
/// gives a sensible answer rather than silence.
/// </summary>
public static class WebSocketHandshake
{
    /// <summary>
    /// The fixed value the WebSocket protocol appends to the client's key before hashing.
    /// </summary>
    private const string Magic = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    private const int MaxRequest = 16 * 1024;

    /// <returns>The WebSocket to speak over, or <c>null</c> when the request was not an upgrade and has already been answered.</returns>
    public static WebSocket? Accept(Stream stream, byte[] prefix)
    {
        // prefix is the part of the request the caller has already read off stream.
        List<byte> request = new(prefix);
        byte[] one = new byte[1];
        // Reading one byte at a time means nothing past the blank line is consumed; those bytes
        // belong to the WebSocket.
        while (!EndsWithBlankLine(request))
        {
            // More than 16 KiB of header, or the stream ending first, gives up without any reply.
            if (request.Count > MaxRequest || stream.Read(one, 0, 1) != 1) return null;
            request.Add(one[0]);
        }

        string text = Encoding.ASCII.GetString(request.ToArray());
        // Skip(1) drops the request line. Splitting on the first colon keeps values that contain
        // colons, and a repeated header keeps its first value.
        Dictionary<string, string> header = text.Split("\r\n").Skip(1)
            .Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        if (!header.TryGetValue("Sec-WebSocket-Key", out string? key) ||
            !header.TryGetValue("Upgrade", out string? upgrade) ||
            !upgrade.Equals("websocket", StringComparison.OrdinalIgnoreCase))
        {
            // Content-Length 16 counts "PellaDex lobby" plus its CRLF. If the text changes, the
            // length must change with it.
            Answer(stream, "HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nConnection: close\r\nContent-Length: 16\r\n\r\nPellaDex lobby\r\n");
            return null;
        }

        // The client checks this Base64 of SHA-1 over key plus Magic to know the upgrade was
        // understood.
        string accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(key + Magic)));
        Answer(stream, "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
        // IsServer makes the socket expect masked frames from the client and send unmasked ones.
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(20) });
    }

    private static bool EndsWithBlankLine(List<byte> b) => b.Count >= 4 && b[^4] == '\r' && b[^3] == '\n' && b[^2] == '\r' && b[^1] == '\n';

    private static void Answer(Stream stream, string text)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(text);
        stream.Write(bytes);
        stream.Flush();
    }
}
