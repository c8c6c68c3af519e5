// Stands in for the server that publishes PellaDex's releases, which isn't here: on 127.0.0.1 it
// serves the release list the game's update check reads (config.json's "updateFeed" points at its
// /releases.json) and each release's bundle, a zip of a whole install folder holding PellaDex.Host.
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PellaDex.StandIn.Feed;

/// <summary>A release the list names: its bundle, and the size and SHA-256 the list gives for it,
/// the bundle's own unless set otherwise (to try a download that does not match).</summary>
public sealed class Release(string version, byte[] bundle, bool preRelease = false)
{
    public string Version => version;
    public bool PreRelease => preRelease;
    public byte[] Bundle => bundle;
    public long Size { get; set; } = bundle.Length;
    public string Sha256 { get; set; } = Convert.ToHexStringLower(SHA256.HashData(bundle));
}

/// <summary>A plain HTTP/1.0-style server: one request a connection, answered and closed.</summary>
public sealed class FeedServer : IDisposable
{
    readonly TcpListener _listener;
    readonly List<Release> _releases;
    readonly CancellationTokenSource _stop = new();

    /// <summary>The platform the list's bundles are for, as the game names its own (linux-x64).</summary>
    public static string DefaultPlatform { get; } =
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public string Platform { get; }
    public int Port { get; }
    /// <summary>What config.json's "updateFeed" is set to.</summary>
    public string Address => $"http://127.0.0.1:{Port}/releases.json";

    /// <summary>While set, a bundle stops half way through until it completes, so a download can
    /// be watched or cancelled in the middle.</summary>
    public TaskCompletionSource? Hold { get; set; }

    /// <summary>Port 0 takes a free one.</summary>
    public FeedServer(int port, IEnumerable<Release> releases, string? platform = null)
    {
        _releases = releases.ToList();
        Platform = platform ?? DefaultPlatform;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = Task.Run(Serve);
    }

    /// <summary>The release list: the feed's JSON array, each release with one asset for
    /// <see cref="Platform"/>.</summary>
    public string List() => JsonSerializer.Serialize(_releases.Select(r => new
    {
        version = r.Version,
        prerelease = r.PreRelease,
        page = $"http://127.0.0.1:{Port}/releases/{r.Version}",
        assets = new[] { new { platform = Platform, url = $"http://127.0.0.1:{Port}/bundles/{r.Version}.zip", size = r.Size, sha256 = r.Sha256 } },
    }));

    async Task Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception error) when (error is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(client));
        }
    }

    async Task Answer(TcpClient client)
    {
        using (client)
            try
            {
                var stream = client.GetStream();
                // A GET has no body, so reading the head through a buffered reader loses nothing.
                var reader = new StreamReader(stream, Encoding.ASCII);
                var path = (await reader.ReadLineAsync() ?? "").Split(' ') is [_, var target, ..] ? target : "";
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync())) { }
                Console.Error.WriteLine($"update feed: GET {path}");
                if (path == "/releases.json")
                    await Send(stream, "200 OK", "application/json", Encoding.UTF8.GetBytes(List()), null);
                else if (_releases.FirstOrDefault(r => path == $"/bundles/{r.Version}.zip") is { } release)
                    await Send(stream, "200 OK", "application/zip", release.Bundle, Hold);
                else
                    await Send(stream, "404 Not Found", "text/plain", "not found\n"u8.ToArray(), null);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException)
            {
                // The game went away in the middle, as a cancelled download does.
            }
    }

    async Task Send(NetworkStream stream, string status, string type, byte[] body, TaskCompletionSource? hold)
    {
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), _stop.Token);
        int half = hold is null ? body.Length : body.Length / 2;
        await stream.WriteAsync(body.AsMemory(0, half), _stop.Token);
        await stream.FlushAsync(_stop.Token);
        if (hold is not null)
            await hold.Task.WaitAsync(_stop.Token);
        await stream.WriteAsync(body.AsMemory(half), _stop.Token);
    }

    /// <summary>A bundle of the folder: its files as they are, with their Unix modes.</summary>
    public static byte[] Zip(string folder)
    {
        using var bytes = new MemoryStream();
        ZipFile.CreateFromDirectory(folder, bytes);
        return bytes.ToArray();
    }

    /// <summary>A made-up bundle whose PellaDex.Host is a shell script: started, it writes
    /// "VERSION FOLDER" into restarted.txt beside itself, so a restart into it can be seen.</summary>
    public static byte[] Generated(string version, int padding = 0)
    {
        using var bytes = new MemoryStream();
        using (var zip = new ZipArchive(bytes, ZipArchiveMode.Create, true))
        {
            var host = zip.CreateEntry("PellaDex.Host");
            // rwxr-xr-x on a regular file, where unzipping on Unix reads the mode.
            host.ExternalAttributes = (0x8000 | 0b111_101_101) << 16;
            using (var writer = new StreamWriter(host.Open()))
                writer.Write($"#!/bin/sh\n# stand-in PellaDex.Host {version}\necho \"{version} $PWD\" > \"$(dirname \"$0\")/restarted.txt\"\n");
            using (var writer = new StreamWriter(zip.CreateEntry("version.txt").Open()))
                writer.Write(version + "\n");
            // Stored random bytes, for a download long enough to show its progress.
            if (padding > 0)
                using (var stream = zip.CreateEntry("padding.bin", CompressionLevel.NoCompression).Open())
                    stream.Write(RandomNumberGenerator.GetBytes(padding));
        }
        return bytes.ToArray();
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }
}
