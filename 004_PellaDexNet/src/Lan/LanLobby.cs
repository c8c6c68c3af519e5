using System.Globalization;

namespace PellaDex.Net.Lan;

/// <summary>
/// A lobby a scan has found, in the shape the screen lists.
/// </summary>
public sealed record LanLobby(string Name, string Host, int Port, int Version, int Players)
{
    /// <summary>How a human connects to it, as the join screen's own address line is read.</summary>
    public string Address => $"{Host}:{Port.ToString(CultureInfo.InvariantCulture)}";
}
