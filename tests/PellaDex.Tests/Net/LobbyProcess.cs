/*
 * Runs the lobby as a child process through the dotnet host, and queues each line of its standard
 * output so a test can wait for a line holding given text. Started picks a port by briefly binding
 * a loopback listener, passes it as --port and returns only after the listening line appears.
 * Until checks a condition, pumping the given clients every 5 ms between checks, and fails after
 * Wait milliseconds. Dispose kills the process if it is still running.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using PellaDex.Net.Lobby;

namespace PellaDex.Tests.Net;

/// <summary>pelladex-lobby run as its own process on a free port, its output read line by line.</summary>
public sealed class LobbyProcess : IDisposable
{
    /// <summary>
    /// In milliseconds; it bounds Expect, Until and the waits for exit.
    /// </summary>
    public const int Wait = 20000;

    readonly Process _process;
    /// <summary>
    /// Filled on the output event's thread and drained by Expect, so a line that does not match is
    /// taken and gone.
    /// </summary>
    readonly BlockingCollection<string> _lines = [];

    public LobbyProcess(params string[] args)
    {
        // DOTNET_HOST_PATH, when set, names the executable; otherwise "dotnet" is found on PATH.
        ProcessStartInfo info = new(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "pelladex-lobby.dll"));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        _process = new Process { StartInfo = info };
        // A null Data marks the end of the output stream, so it is not queued.
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
        _process.Start();
        // Standard error is redirected but not read here; Error reads it.
        _process.BeginOutputReadLine();
    }

    /// <summary>A lobby on a free port, up and listening.</summary>
    public static (LobbyProcess Lobby, int Port) Started()
    {
        int port = FreePort();
        LobbyProcess lobby = new("--port", port.ToString());
        lobby.Expect($"listening on port {port}");
        return (lobby, port);
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The listener stops before the lobby binds
        // that port, so the port is free only at the time of the probe.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Process Process => _process;

    /// <summary>
    /// ReadToEnd blocks until the process closes standard error, so read it after the process
    /// exits.
    /// </summary>
    public string Error => _process.StandardError.ReadToEnd();

    /// <summary>Reads output until a line holding <paramref name="text"/>, and returns that line.</summary>
    public string Expect(string text)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // Each wait gets what is left of one Wait budget, so a stream of lines that do not match
        // cannot stretch the total. Math.Max keeps the timeout from going below zero.
        while (_lines.TryTake(out string? line, Math.Max(0, Wait - (int)clock.ElapsedMilliseconds)))
            if (line.Contains(text, StringComparison.Ordinal)) return line;
        throw new TimeoutException($"pelladex-lobby never printed \"{text}\"");
    }

    /// <summary>Ctrl+C, as a terminal sends it.</summary>
    public void Interrupt()
    {
        using Process kill = Process.Start("kill", ["-INT", _process.Id.ToString()]);
        // SIGINT is sent through the system kill command; a non-zero exit code fails the test.
        kill.WaitForExit();
        Assert.Equal(0, kill.ExitCode);
    }

    public void Dispose()
    {
        // Kill runs only on a process that is still running; the wait gives it time to end before
        // Dispose.
        if (!_process.HasExited)
        {
            _process.Kill();
            _process.WaitForExit(Wait);
        }
        _process.Dispose();
    }

    /// <summary>Pumps the clients until <paramref name="done"/> holds, failing after <see cref="Wait"/>.</summary>
    public static void Until(Func<bool> done, params LobbyClient[] clients)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // The condition is checked before any pump, so one that already holds returns at once.
        while (!done())
        {
            Assert.True(clock.ElapsedMilliseconds < Wait, "timed out");
            foreach (LobbyClient client in clients) client.Pump();
            Thread.Sleep(5);
        }
    }
}
