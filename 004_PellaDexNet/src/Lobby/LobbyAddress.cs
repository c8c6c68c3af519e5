using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using PellaDex.Net.Transport;

namespace PellaDex.Net.Lobby;

/// <summary>
/// Where a lobby listens. A bare host name means the default lobby port; <c>host:port</c> names
/// the port as well; a <c>ws://</c> or <c>wss://</c> address means a lobby reached through a
/// website, where wss is the secure form for a lobby behind TLS.
/// </summary>
public sealed record LobbyAddress(string Host, int Port, Uri? WebSocket = null)
{
    /// <summary>How long a connect may take, in milliseconds, before it is abandoned.</summary>
    public const int Wait = 10000;

    /// <summary>
    /// Never throws on bad text: blank input, a scheme other than ws or wss, or a port outside 1 to
    /// 65535 gives false.
    /// </summary>
    public static bool TryParse(string text, out LobbyAddress address)
    {
        address = new LobbyAddress("", 0);
        text = text.Trim();
        if (text.Length == 0)
        {
            return false;
        }

        if (text.Contains("://"))
        {
            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? web)
                || (web.Scheme != "ws" && web.Scheme != "wss")
                || web.Host.Length == 0)
            {
                return false;
            }

            address = new LobbyAddress(web.Host, web.Port, web);
            return true;
        }

        int colon = text.LastIndexOf(':');
        string host = text;
        int port = NetProtocol.DefaultLobbyPort;
        // Only a single colon after the first character splits off a port; text with several
        // colons stays whole as the host on the default port.
        if (colon > 0 && text.IndexOf(':') == colon)
        {
            host = text[..colon];
            // NumberStyles.None refuses signs and spaces, so "+80" or "80 " fail rather than
            // parse.
            if (!int.TryParse(text[(colon + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out port)
                || port < 1 || port > 65535)
            {
                return false;
            }
        }

        if (host.Length == 0 || host.Any(char.IsWhiteSpace))
        {
            return false;
        }

        address = new LobbyAddress(host, port);
        return true;
    }

    /// <summary>
    /// The byte stream to the lobby, however the address reaches it.
    /// </summary>
    /// <exception cref="TimeoutException">Nothing answered in time.</exception>
    public Stream Open()
    {
        if (WebSocket is not null)
        {
            ClientWebSocket socket = new();
            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            try
            {
                // Wait returns false on timeout without cancelling the connect, so the socket is
                // disposed to end it; a failed connect surfaces as an AggregateException.
                if (!socket.ConnectAsync(WebSocket, CancellationToken.None).Wait(Wait))
                {
                    socket.Dispose();
                    throw new TimeoutException("Nothing answered at that address.");
                }
            }
            catch (AggregateException caught)
            {
                socket.Dispose();
                throw new IOException(caught.InnerException?.Message ?? caught.Message, caught.InnerException);
            }

            return new BinaryWebSocketStream(socket);
        }

        TcpClient link = new() { NoDelay = true };
        try
        {
            if (!link.ConnectAsync(Host, Port).Wait(Wait))
            {
                throw new TimeoutException("Nothing answered at that address.");
            }
        }
        catch (AggregateException caught) when (caught.InnerException is SocketException refused)
        {
            link.Dispose();
            throw refused;
        }
        catch (TimeoutException)
        {
            link.Dispose();
            throw;
        }

        return new NetworkStream(link.Client, ownsSocket: true);
    }

    /// <summary>
    /// The default port is left out, so this text parses back to the same address.
    /// </summary>
    public override string ToString() => WebSocket?.ToString()
        ?? (Port == NetProtocol.DefaultLobbyPort ? Host : $"{Host}:{Port}");
}
