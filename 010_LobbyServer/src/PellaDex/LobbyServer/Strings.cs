/*
 * Holds the console wording as format strings that Program fills with string.Format under the
 * invariant culture, so each placeholder index must match the arguments passed there.
 */
namespace PellaDex.LobbyServer
{
    /// <summary>All of the process's own wording (not the protocol's, those live in PellaDex.Net).</summary>
    internal static class Strings
    {
        public const string BadArgument = "pelladex-lobby: unknown or malformed argument: {0}. Usage: pelladex-lobby [--port N]";
        public const string Listening = "pelladex-lobby: listening on port {0}. Ctrl+C stops it.";
        /// <summary>
        /// {0} is the lobby's name and {1} the port Listen returned.
        /// </summary>
        public const string Discoverable = "pelladex-lobby: games on the LAN find it as {0} (UDP port {1}); ws:// and wss:// work on the same port.";
        public const string NotDiscoverable = "pelladex-lobby: UDP port {0} is taken, so games on the LAN will not find it; they can still type its address.";
        /// <summary>
        /// {0} is the member count and {1} the room count.
        /// </summary>
        public const string Status = "pelladex-lobby: {0} players, {1} rooms";
        public const string Stopped = "pelladex-lobby: stopped";
    }
}
