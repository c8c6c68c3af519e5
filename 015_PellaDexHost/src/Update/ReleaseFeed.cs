using System.Runtime.InteropServices;
using System.Text.Json;

namespace PellaDex.Host.Update;

/// <summary>
/// The list of releases, a JSON array read from <see cref="Address"/> (config.json's
/// "updateFeed"): each release has "version", "prerelease", "page" and "assets", and each asset
/// its "platform", "url", "size" and "sha256".
/// </summary>
internal static class ReleaseFeed
{
    /// <summary>Where the feed is; none until config.json names one.</summary>
    public static string? Address { get; set; }

    /// <summary>The bundle this copy takes, such as linux-x64.</summary>
    public static string Platform { get; } =
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux") + "-"
        + RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    public static async Task<JsonElement> FetchAsync(HttpClient http, CancellationToken cancel)
    {
        if (Address is not { Length: > 0 } address)
            throw new InvalidOperationException("no update feed is set (updateFeed in config.json)");
        using var response = await http.GetAsync(address, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
        return document.RootElement.Clone();
    }

    /// <summary>The newest release after <paramref name="running"/> with a bundle for the
    /// platform; pre-releases only when asked for. Null when there is none.</summary>
    public static ReleaseInfo? Newest(JsonElement feed, ReleaseVersion running, bool preReleases, string platform)
    {
        ReleaseInfo? best = null;
        foreach (var release in feed.EnumerateArray())
        {
            var version = ReleaseVersion.Parse(release.GetProperty("version").GetString());
            bool pre = release.TryGetProperty("prerelease", out var flag) && flag.GetBoolean();
            if (version is null || (pre && !preReleases) || !(version > running) || (best is not null && !(version > best.Version)))
                continue;
            foreach (var asset in release.GetProperty("assets").EnumerateArray())
                if (asset.GetProperty("platform").GetString() == platform)
                    best = new ReleaseInfo(version, pre, release.GetProperty("page").GetString() ?? "",
                        asset.GetProperty("url").GetString()!, asset.GetProperty("size").GetInt64(), asset.GetProperty("sha256").GetString()!);
        }
        return best;
    }
}
