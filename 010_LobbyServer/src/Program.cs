using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using PellaDex.LobbyServer;
using LobbyServer = PellaDex.Net.Lobby.LobbyServer;

/// <summary>
/// The dedicated lobby process: owns one port on which LAN games can find it and on which both ws:// and
/// wss:// connections are accepted.
/// Everything it does is <see cref="LobbyServer"/>, which lives in <c>PellaDex.Net</c>; this file only
/// parses a port and pumps the players' connections until Ctrl+C.
/// </summary>
internal class Program
{
    private static int Main(string[] args)
    {
        (var options, var problem) = LobbyOptions.Parse(args);
        if (options is null)
        {
            Console.Error.WriteLine(problem);
            // Exit code 2 marks bad arguments; the usage text goes to stderr.
            return 2;
        }

        using var lobby = new LobbyServer();
        var port = lobby.Listen(options.Port);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
            Strings.Listening, port));
        Console.WriteLine(lobby.Discoverable
            ? string.Format(CultureInfo.InvariantCulture, Strings.Discoverable, lobby.Name, port)
            : string.Format(CultureInfo.InvariantCulture, Strings.NotDiscoverable, port));

        using var stop = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            // Keeps the process alive so the loop ends normally, the lobby is disposed and Stopped
            // is printed.
            e.Cancel = true;
            stop.Cancel();
        };

        var clock = Stopwatch.StartNew();
        // The first pass prints the starting counts, because the lobby's counts are compared
        // against (-1, -1).
        var last = (-1, -1);
        while (!stop.IsCancellationRequested)
        {
            // Time comes from a monotonic stopwatch, so wall-clock changes don't affect it.
            lobby.Tick(clock.ElapsedMilliseconds);
            var state = (lobby.MemberCount, lobby.RoomCount);
            // Prints only on change, so an idle lobby stays quiet.
            if (state != last)
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    Strings.Status, state.MemberCount, state.RoomCount));
                last = state;
            }

            // Bounds how long Ctrl+C takes to notice and keeps the loop off a busy spin.
            Thread.Sleep(10);
        }

        Console.WriteLine(Strings.Stopped);
        return 0;
    }
}
