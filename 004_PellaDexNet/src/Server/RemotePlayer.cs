namespace PellaDex.Net.Server;

/// <summary>
///     One player who has dialled in. A connection comes first and a seat comes second: a player may be turned away —
///     nobody free, the wrong mod set, another version — once they have said hello.
/// </summary>
internal sealed class RemotePlayer {
    public RemotePlayer(Connection connection) {
        Connection = connection;
        // Every seat check tests for a value of 0 or more, so -1 marks someone not yet seated.
        Player = -1;
    }

    public Connection Connection { get; }

    /// <summary>The seat the host gave them, or `-1` while they have none.</summary>
    public int Player { get; set; }

    /// <summary>
    ///     The bytes of the last image sent to this player, which the next one is diffed against. `null` before the
    ///     first one and after the player asked for a snapshot — then the next image is whole.
    /// </summary>
    public byte[]? LastSent { get; set; }
}
