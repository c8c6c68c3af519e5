// Runs the stand-in release feed (FeedServer.cs) from the command line, until stopped.
namespace PellaDex.StandIn.Feed;

public static class Program
{
    private const string Usage =
        "usage: UpdateFeed [--port N] [--version X] [--prerelease] [--bundle DIR] [--platform P]\n" +
        "  serves http://127.0.0.1:N/releases.json naming release X (default 1.1.0) and its bundle,\n" +
        "  a zip of DIR, or a generated one whose PellaDex.Host is a shell script";

    public static int Main(string[] args)
    {
        string? Value(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        if (args.Contains("--help") || !int.TryParse(Value("--port") ?? "8470", out int port))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }
        string version = Value("--version") ?? "1.1.0";
        byte[] bundle = Value("--bundle") is { } folder ? FeedServer.Zip(folder) : FeedServer.Generated(version);
        using var server = new FeedServer(port, [new Release(version, bundle, args.Contains("--prerelease"))], Value("--platform"));
        Console.WriteLine($"update feed on {server.Address} ({version} for {server.Platform}, {bundle.Length} bytes)");
        Console.WriteLine($"config.json: {{ \"updateFeed\": \"{server.Address}\" }}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
