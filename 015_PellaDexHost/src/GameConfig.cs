using System.Text;
using System.Text.Json;

namespace PellaDex.Host;

/// <summary>What the config.json file sets for the game: a public lobby address, the LAN
/// hosts its discovery probes and the update feed's address.</summary>
internal static class GameConfig
{
    public const string FileName = "config.json";

    /// <summary>An old default address, read as none.</summary>
    const string OldDefaultLobby = "127.0.0.1:10421";

    /// <summary>The file's public lobby address (none when blank or the old default), LAN
    /// host list and update feed.</summary>
    public static (string? Host, List<string> Networks, string? Feed) Read(string path, TextWriter errors)
    {
        if (!File.Exists(path))
            return (null, new(), null);
        try
        {
            // Comments and trailing commas are accepted so a hand-edited file still parses.
            using var document = JsonDocument.Parse(File.ReadAllText(path), new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            var root = document.RootElement;
            // A missing, non-string or blank address counts as none.
            var publicLobby = root.TryGetProperty("publicLobby", out var lobby) && lobby.ValueKind == JsonValueKind.String
                && lobby.GetString() is { } text && text.Trim().Length > 0
                ? text.Trim() : null;
            var hosts = root.TryGetProperty("lanHosts", out var networks) && networks.ValueKind == JsonValueKind.Array
                ? networks.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String)
                    .Select(e => e.GetString()!.Trim()).Where(n => n.Length > 0).ToList()
                : new List<string>();
            var feed = root.TryGetProperty("updateFeed", out var address) && address.ValueKind == JsonValueKind.String
                ? address.GetString() : null;
            // The check runs after trimming, so the old default with spaces around it is also read
            // as none.
            return (publicLobby == OldDefaultLobby ? null : publicLobby, hosts, feed);
        }
        catch (Exception error) when (error is JsonException or IOException)
        {
            // Only JSON and IO errors end up here; other exceptions reach the caller.
            errors.WriteLine($"Could not read the config file {path} ({error.Message}); using the defaults.");
            return (null, new(), null);
        }
    }
}
