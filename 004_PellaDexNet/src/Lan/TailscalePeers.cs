using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace PellaDex.Net.Lan;

/// <summary>
/// The IPv4 addresses of a Tailscale network's peers, as its command-line tool reports them.
/// </summary>
public static class TailscalePeers
{
    /// <summary>
    /// Milliseconds. The exit and the read of output each wait up to this, so one tool can take
    /// about six seconds.
    /// </summary>
    private const int Wait = 3000;

    // Where the command-line tool is looked for, in order.
    private static readonly string[] _tools =
        [
            "tailscale",
            "/Applications/Tailscale.app/Contents/MacOS/Tailscale",
            "C:\\Program Files\\Tailscale\\tailscale.exe"
        ];

    /// <summary>
    /// Every peer's addresses, from the first tool that will answer. Nothing when no tool does.
    /// </summary>
    /// <returns>A new list each time; empty when no tool will say, or says nothing.</returns>
    public static List<IPAddress> Find()
    {
        // The first tool that starts and exits with 0 in time decides. Later paths are not tried
        // after it, even when its report names no peer.
        foreach (string tool in _tools)
        {
            string? json = Status(tool);

            if (json is not null)
            {
                return Parse(json);
            }
        }

        return [];
    }

    /// <summary>
    /// The IPv4 addresses of every peer in a status report.
    /// </summary>
    /// <returns>A new list each time; empty when the report shows nobody.</returns>
    public static List<IPAddress> Parse(string json)
    {
        List<IPAddress> all = [];

        try
        {
            using JsonDocument document = JsonDocument.Parse(json);

            // A report without a Peer object gives an empty list.
            if (!document.RootElement.TryGetProperty("Peer", out JsonElement peers) || peers.ValueKind is not JsonValueKind.Object)
            {
                return all;
            }

            foreach (JsonProperty pair in peers.EnumerateObject())
            {
                if (!pair.Value.TryGetProperty("TailscaleIPs", out JsonElement addresses) || addresses.ValueKind is not JsonValueKind.Array)
                {
                    continue;
                }

                foreach (JsonElement node in addresses.EnumerateArray())
                {
                    // Only IPv4 is kept; IPv6 addresses in the report are skipped.
                    if (IPAddress.TryParse(node.GetString(), out IPAddress? address) && address.AddressFamily is AddressFamily.InterNetwork)
                    {
                        all.Add(address);
                    }
                }
            }
        }
        catch (JsonException)
        {
            // A report that will not parse gives what was read of it so far.
        }

        return all;
    }

    private static string? Status(string tool)
    {
        try
        {
            using Process? process = Process.Start(new ProcessStartInfo(tool, ["status", "--json"])
                                                       {
                                                           RedirectStandardOutput = true,
                                                           RedirectStandardError = true,
                                                           UseShellExecute = false,
                                                           CreateNoWindow = true
                                                       });

            if (process is null)
            {
                return null;
            }

            // Both streams are read before waiting, so a tool that fills an unread pipe cannot
            // block and miss its exit.
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            Task err = process.StandardError.ReadToEndAsync();

            if (!process.WaitForExit(Wait))
            {
                // A tool killed for taking too long counts as no answer, and the next path is
                // tried.
                process.Kill();

                return null;
            }

            // A nonzero exit gives null, so the next path is tried.
            return process.ExitCode is 0 && output.Wait(Wait) ? output.Result : null;
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException or IOException)
        {
            // A tool missing at this path throws Win32Exception; that too moves on to the next
            // path.
            return null;
        }
    }
}
