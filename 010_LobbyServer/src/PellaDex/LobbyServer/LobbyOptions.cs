using System.Collections.Generic;
using System.Globalization;

namespace PellaDex.LobbyServer
{
    /// <summary>The server process's settings: only which port to stand up.</summary>
    public sealed record LobbyOptions(int Port)
    {
        /// <summary>The one optional argument, <c>--port N</c>; anything else is rejected with a usage message.</summary>
        public static (LobbyOptions? Options, string? Problem) Parse(IReadOnlyList<string> args)
        {
            // Used when no --port is given; a repeated --port keeps the last value.
            var port = PellaDex.Net.NetProtocol.DefaultLobbyPort;
            for (var i = 0; i < args.Count; i++)
            {
                // NumberStyles.None rejects signs and whitespace ("-1", " 80"), and the range
                // check keeps 1 to 65535; a missing value also fails.
                if (args[i] == "--port" && (i + 1) < args.Count
                    && int.TryParse(args[i + 1], NumberStyles.None, CultureInfo.InvariantCulture, out var value)
                    && (value > 0) && (value < 65536))
                {
                    port = value;
                    // Skips the value just consumed.
                    i++;
                }
                else
                {
                    return (null, string.Format(
                        CultureInfo.InvariantCulture,
                        "pelladex-lobby: unknown or malformed argument: {0}. Usage: pelladex-lobby [--port N]",
                        args[i]));
                }
            }

            return (new LobbyOptions(port), null);
        }
    }
}
