using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PellaDex.Net.Lan;

using static IPAddress;

/// <summary>
/// Finds games on the local network. A background thread hears whatever answers, and each pass sends the question over every broadcast and every extra target
/// it can reach.
/// </summary>
/// <remarks>
/// <para>
/// Asks every interface's own broadcast, and routed targets apart from those. Broadcast on one UDP socket goes out of one interface only, so a machine
/// with two, or a wired address beside a tunnel, would never see half the games.
/// </para>
/// <para>
/// The question carries no answer address, and the lobby answers the sender.
/// </para>
/// </remarks>
public sealed class LanScan : IDisposable
{
    /// <summary>
    /// Pass numbers come from _asked, so passes 1, 6, 11 and so on are wide (ask % 5 is 1), and the
    /// very first call is wide.
    /// </summary>
    private const int WideEvery = 5;

    private readonly UdpClient _udp;
    private readonly int _port;
    private readonly IPEndPoint[] _also;
    private readonly string[] _hosts;
    /// <summary>
    /// Keyed by the lobby's host:port, so a lobby that answers again replaces its own entry. Pass
    /// is the value of _asked when the answer arrived.
    /// </summary>
    private readonly ConcurrentDictionary<string, (LanLobby Lobby, long Pass)> _heard = new();
    private long _asked;
    private int _sending;

    public LanScan(int port, IEnumerable<string> hosts, params IPEndPoint[] also)
    {
        _port = port;
        _also = also;
        _hosts = [.. hosts];
        // Port 0 lets the system pick. Answers come back to this same socket because the lobby
        // answers the sender.
        _udp = new UdpClient(new IPEndPoint(Any, 0)) { EnableBroadcast = true };
        new Thread(HearLoop) { IsBackground = true, Name = "PellaDex LAN scan" }.Start();
    }

    /// <summary>
    /// Names every game heard from in the last ten passes.
    /// </summary>
    /// <value>
    /// A new list each time it is asked for.
    /// </value>
    public IReadOnlyList<LanLobby> Found
    {
        get
        {
            List<LanLobby> list = [];
            // A lobby stays listed while its pass is within ten of the latest: heard at pass 3, it
            // drops out once _asked reaches 13. The sort is by name ignoring case, then by
            // address, so the order holds from one call to the next.
            list.AddRange(_heard.Values.Where(h => h.Pass > Interlocked.Read(in _asked) - 10).Select(h => h.Lobby).OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase).ThenBy(l => l.Address, StringComparer.Ordinal));
            return list;
        }
    }

    /// <summary>
    /// Asks again, without waiting for the answers to come in.
    /// <para>
    /// May be called as often as a screen comes round; while a pass is still going the call sends nothing.
    /// </para>
    /// </summary>
    /// <remarks>Every fifth pass reaches beyond the network's broadcasts: see <see cref="SendNow"/>.</remarks>
    public void Send()
    {
        // A call that sends nothing still counts. It ages the heard list and can use up a wide
        // turn.
        long ask = Interlocked.Increment(ref _asked);

        // Only one pass runs at a time. The flag is cleared in finally, so a pass that throws does
        // not stop later ones.
        if (Interlocked.Exchange(ref _sending, 1) is 1)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                SendNow(ask % WideEvery is 1);
            }
            finally
            {
                Interlocked.Exchange(ref _sending, 0);
            }
        });
    }

    public void Dispose()
    {
        _udp.Dispose();
    }

    /// <summary>
    /// Asks every target once.
    /// </summary>
    /// <param name="wide">Also asks every host of each local network, the VPN's peers and the named hosts: see <see cref="LanTargets.Sweep"/>.</param>
    private void SendNow(bool wide)
    {
        byte[] question = LanDiscovery.Question.ToArray();
        IEnumerable<IPEndPoint> targets = [.. LanTargets.Broadcasts().Select(a => new IPEndPoint(a, _port)), .. _also];

        if (wide)
        {
            // Distinct covers only the swept, peer and named addresses. One that is also a
            // broadcast or an extra target is asked twice.
            targets = targets.Concat(LanTargets.Sweep().Concat(TailscalePeers.Find()).Concat(LanTargets.Resolve(_hosts)).Distinct().Select(a => new IPEndPoint(a, _port)));
        }

        foreach (IPEndPoint target in targets)
        {
            try
            {
                _udp.Send(question, question.Length, target);
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // A target that cannot be reached does not stop the rest; a disposed socket ends
                // the pass.
                if (e is ObjectDisposedException)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Whether the trouble is only that a target could not be reached, which a wide sweep expects of nearly every address it asks.
    /// </summary>
    internal static bool Unreachable(SocketException e)
    {
        // On Windows, a UDP socket reports an earlier send's ICMP unreachable as ConnectionReset
        // on a later call, so a sweep raises these while listening.
        return e.SocketErrorCode
            is SocketError.NetworkUnreachable
            or SocketError.ConnectionReset
            or SocketError.ConnectionRefused
            or SocketError.HostUnreachable;
    }

    private void HearLoop()
    {
        while (true)
        {
            try
            {
                IPEndPoint from = new(Any, 0);
                LanLobby? lobby = LanDiscovery.Read(_udp.Receive(ref from), from.Address.ToString());

                if (lobby is not null)
                {
                    // Stamps the pass current on arrival, so a late answer to an older pass still
                    // counts as fresh.
                    _heard[lobby.Address] = (lobby, Interlocked.Read(in _asked));
                }
            }
            catch (SocketException e) when (Unreachable(e))
            {
                // An earlier target could not be reached; keep listening.
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                // Any other socket error, or disposal, ends the thread for good; nothing starts it
                // again.
                return;
            }
        }
    }
}
