using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PellaDex.Net.Lan;

/// <summary>
/// The targets a LAN question is asked of.
/// <para>
/// Broadcast to 255.255.255.255 goes out of one interface, so a machine with two answers for only one of them. Each interface's own broadcast is asked as well.
/// </para>
/// <para>
/// Every host of a network is reached only when asked for, for a gateway does not carry a broadcast across it.
/// </para>
/// </summary>
internal static class LanTargets
{
    /// <summary>
    /// A /22 holds 1022 hosts, so this caps a sweep of one network at about a thousand addresses.
    /// </summary>
    private const int SweepPrefix = 22;

    /// <summary>
    /// The general broadcast and every segment's own.
    /// </summary>
    public static List<IPAddress> Broadcasts()
    {
        List<IPAddress> targets = [IPAddress.Broadcast];

        foreach ((IPAddress address, int prefix, bool _) in Networks())
        {
            // /31 and /32 networks have no broadcast address of their own.
            if (prefix <= 30)
            {
                IPAddress broadcast = Broadcast(address, prefix);

                // Two addresses on one segment give the same broadcast, which is asked only once.
                if (!targets.Contains(broadcast))
                {
                    targets.Add(broadcast);
                }
            }
        }

        return targets;
    }

    /// <summary>
    /// Every other host on this machine's networks.
    /// </summary>
    /// <remarks>
    /// Only networks from /22 to /30 are swept, and tunnels are left out.
    /// </remarks>
    public static List<IPAddress> Sweep()
    {
        List<IPAddress> all = [];

        foreach ((IPAddress address, int prefix, bool tunnel) in Networks())
        {
            if (tunnel)
            {
                continue;
            }

            // Wider than /22 is too many to ask; /31 and /32 have no host between network and
            // broadcast.
            if (prefix is < SweepPrefix or > 30)
            {
                continue;
            }

            uint self = ToUInt(address);
            // Prefix 0 is taken apart because C# masks a uint shift count to five bits, so a shift
            // by 32 would leave all ones instead of zero.
            uint mask = prefix is 0 ? 0 : ~0u << 32 - prefix;
            uint network = self & mask;
            uint top = network | ~mask;

            for (uint host = network + 1; host < top; host++)
            {
                if (host != self)
                {
                    all.Add(FromUInt(host));
                }
            }
        }

        return all;
    }

    /// <summary>
    /// Names and addresses alike: an address is parsed rather than looked up.
    /// </summary>
    public static List<IPAddress> Resolve(IEnumerable<string> hosts)
    {
        List<IPAddress> all = [];

        foreach (string host in hosts)
        {
            try
            {
                all.AddRange(IPAddress.TryParse(host, out IPAddress? literal) ? [literal] : Dns.GetHostAddresses(host, AddressFamily.InterNetwork));
            }
            catch (SocketException)
            {
                // A name that does not resolve is left out.
            }
        }

        return all;
    }

    private static List<(IPAddress Address, int Prefix, bool Tunnel)> Networks()
    {
        List<(IPAddress, int, bool)> all = [];

        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus is not (OperationalStatus.Up or OperationalStatus.Unknown) || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback)
                {
                    continue;
                }

                bool tunnel = IsTunnel(nic);

                foreach (UnicastIPAddressInformation entry in nic.GetIPProperties().UnicastAddresses)
                {
                    if (entry.Address.AddressFamily is AddressFamily.InterNetwork && !IPAddress.IsLoopback(entry.Address))
                    {
                        // The tunnel flag is kept so Broadcasts still uses tunnels while Sweep
                        // leaves them out.
                        all.Add((entry.Address, entry.PrefixLength, tunnel));
                    }
                }
            }
        }
        catch (NetworkInformationException)
        {
            // Nothing answered about the machine's interfaces; the broadcast alone is still asked.
        }

        return all;
    }

    /// <summary>
    /// Whether an interface is a tunnel or a point-to-point link: one of such a type, or one with no hardware address.
    /// </summary>
    private static bool IsTunnel(NetworkInterface nic)
    {
        return nic.NetworkInterfaceType
            is NetworkInterfaceType.Unknown or NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel
            || nic.GetPhysicalAddress().GetAddressBytes().Length is 0;
    }

    private static IPAddress Broadcast(IPAddress address, int prefix)
    {
        uint mask = prefix is 0 ? 0 : ~0u << 32 - prefix;

        return FromUInt(ToUInt(address) | ~mask);
    }

    private static uint ToUInt(IPAddress a)
    {
        byte[] b = a.GetAddressBytes();

        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    private static IPAddress FromUInt(uint v)
    {
        return new([(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v]);
    }
}
