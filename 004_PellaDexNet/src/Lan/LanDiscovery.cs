namespace PellaDex.Net.Lan;

using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

/// <summary>
/// Find a host's lobby by asking the LAN what's out there.
/// A question is letters; the answer is <c>HGLOBBY!</c>, a <c>u16</c> version and port, the occupancy, and the name behind it all.
/// </summary>
public static class LanDiscovery
{
  /// <summary>Longest name sent, in characters: a longer one is cut short.</summary>
  private const int MaxName = 64;

  public static ReadOnlySpan<byte> Question => "HGLOBBY?"u8;
  private static ReadOnlySpan<byte> AnswerMark => "HGLOBBY!"u8;

  /// <summary>One datagram answers one question.</summary>
  public static byte[] Answer(LanLobby lobby)
  {
    // The cut is at 64 UTF-16 characters before encoding, so the name can take more than 64 bytes.
    var name = Encoding.UTF8.GetBytes(lobby.Name.Length > MaxName ? lobby.Name[..MaxName] : lobby.Name);
    // The layout is an 8-byte mark, then version, port and players at two bytes each, then the
    // name. A name of "Den" gives 8 + 6 + 3 = 17 bytes.
    var datagram = new byte[AnswerMark.Length + 6 + name.Length];
    AnswerMark.CopyTo(datagram);
    var at = AnswerMark.Length;
    // The casts keep only the low 16 bits. Only the player count is clamped, to 65535.
    BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(at), (ushort)lobby.Version);
    BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(at + 2), (ushort)lobby.Port);
    BinaryPrimitives.WriteUInt16BigEndian(datagram.AsSpan(at + 4), (ushort)Math.Min(lobby.Players, ushort.MaxValue));
    name.CopyTo(datagram, at + 6);
    return datagram;
  }

  /// <summary>
  /// What a datagram says, if it is an answer at all: <c>null</c> otherwise, and the caller just keeps listening.
  /// <c>host</c> is the sender's address: the game finds the lobby there, not wherever the name claims.
  /// </summary>
  public static LanLobby? Read(ReadOnlySpan<byte> datagram, string host)
  {
    // The minimum is 14 bytes: the mark plus three u16 fields. Anything shorter, or with another
    // mark, is not an answer.
    if (datagram.Length < AnswerMark.Length + 6 || !datagram[..AnswerMark.Length].SequenceEqual(AnswerMark))
      return null;
    var body = datagram[AnswerMark.Length..];
    var name = body[6..];
    // The version is at offset 0 of the body, the port at 2 and the players at 4. Only the first
    // 256 name bytes are decoded.
    return new(Encoding.UTF8.GetString(name[..Math.Min(name.Length, 256)]), host,
      BinaryPrimitives.ReadUInt16BigEndian(body[2..]), BinaryPrimitives.ReadUInt16BigEndian(body), BinaryPrimitives.ReadUInt16BigEndian(body[4..]));
  }
}

/// <summary>
/// The listening half: a thread that answers whoever is looking, until disposed.
/// Stays silent when something else holds the port.
/// </summary>
public sealed class LanBeacon : IDisposable
{
  private readonly UdpClient? _udp;
  private readonly Func<LanLobby> _describe;

  public LanBeacon(int port, Func<LanLobby> describe)
  {
    _describe = describe;
    // If the bind fails, _udp stays null and no thread starts, so Listening reports false.
    try { _udp = new(new IPEndPoint(IPAddress.Any, port)); }
    catch (SocketException) { return; }
    new Thread(AnswerLoop) { IsBackground = true, Name = "PellaDex lobby beacon" }.Start();
  }

  /// <summary>False when the port was taken: nobody can find this host by asking, and the caller should say so.</summary>
  public bool Listening => _udp is not null;

  /// <summary>
  /// Closing the socket makes the blocked Receive throw, which ends AnswerLoop.
  /// </summary>
  public void Dispose() => _udp?.Dispose();

  private void AnswerLoop()
  {
    // The thread runs only after a successful bind, so this is never null here.
    var udp = _udp!;
    while (true)
    {
      // Errors that LanScan.Unreachable accepts are skipped and listening goes on. Any other
      // socket error or disposal stops the thread.
      try
      {
        var remote = new IPEndPoint(IPAddress.Any, 0);
        // Only an exact copy of the question gets a reply. Longer or padded datagrams are ignored.
        if (!udp.Receive(ref remote).AsSpan().SequenceEqual(LanDiscovery.Question)) continue;
        // The lobby is described afresh for each question, so the occupancy is current.
        var answer = LanDiscovery.Answer(_describe());
        udp.Send(answer, answer.Length, remote);
      }
      catch (SocketException x) when (LanScan.Unreachable(x)) { }
      catch (Exception x) when (x is SocketException or ObjectDisposedException) { break; } // Dispose, or the socket died
    }
  }
}
