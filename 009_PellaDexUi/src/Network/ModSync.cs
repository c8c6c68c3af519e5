using PellaDex.Net.Messages;

namespace PellaDex.Ui.Network;

/// <summary>
/// Keeps the game using the mod set of the lobby room the player waits in, and the stock
/// game outside one. Asking and installing are the UI's, through <see cref="UiApp.LoadMods"/> and
/// <see cref="UiApp.InstallMod"/>; this says what is needed, and when.
/// </summary>
internal sealed class ModSync
{
    // What is being fetched, the room whose ask was handled last, and whether this room's
    // ask produced anything to install.
    private readonly HashSet<string> _requested = new(StringComparer.Ordinal);
    private string? _tried;
    private bool _arrived;

    /// <summary>Where the synchronisation stands, for the caption on the waiting screens.</summary>
    public string Status { get; private set; } = "";

    public void Tick(UiApp app)
    {
        var lobby = app.Lobby;
        // Nothing is kept in step without a connected lobby.
        if (lobby is null || !lobby.Connected) return;

        // This is set on every tick, so the lobby can always package local mods when asked.
        lobby.PackageFor = app.PackMod;
        // During a game, or with no loader, the mod set is left alone and arrived files wait.
        if (app.Session is not null || app.LoadMods is null) return;

        // Install the host's files which have arrived.
        foreach (var (id, bytes) in lobby.TakeMods())
        {
            // An arrived id is no longer outstanding, so a later ask may request it again.
            _requested.Remove(id);
            // A single successful install is enough to allow a retry. A missing installer counts
            // as nothing installed.
            _arrived |= app.InstallMod?.Invoke(id, bytes) ?? false;
        }

        var room = lobby.Room;
        // Once the room's game has begun, the set it starts with stays until the room is left.
        if (room is { InGame: true }) return;
        // Only a guest in a room whose game has not started follows the room's mods.
        string? wanted = room is { InGame: false } && !lobby.IsHost ? room.Mods : null;

        if (wanted is null)
        {
            // Outside a room, or hosting: go back to the stock game, and keep what is fetched
            // for the next room's ask.
            Status = "";
            // The stock game is reloaded only when a mod set is loaded.
            if (app.LoadedModSet is not null)
            {
                app.LoadMods(null);
                lobby.SetMods(app.ModFingerprint);
            }
        }
        else if (wanted == app.ModFingerprint)
        {
            Status = "";
            // The lobby is told the fingerprint once per room mod set, not on every tick.
            if (_tried != wanted)
            {
                _tried = wanted;
                lobby.SetMods(app.ModFingerprint);
            }
        }
        else if (_tried == wanted && !_arrived)
        {
            // Nothing new to install: the files are still being fetched.
            Status = Progress(lobby);
        }
        else
        {
            // _arrived is cleared before the retry, so the next retry waits for a new install.
            _tried = wanted;
            _arrived = false;
            IReadOnlyList<string> missing = app.LoadMods(wanted);
            if (missing.Count == 0)
            {
                Status = "";
                lobby.SetMods(app.ModFingerprint);
            }
            else
            {
                // Add returns false for an id already outstanding, so each missing mod is
                // requested only once.
                foreach (string id in missing.Where(_requested.Add)) lobby.RequestMod(id);
                Status = Progress(lobby);
            }
        }
    }

    private string Progress(Net.Lobby.LobbyClient lobby)
    {
        var downloads = lobby.Downloads;
        if (downloads.Count > 0)
        {
            long done = downloads.Sum(d => d.Received);
            long total = downloads.Sum(d => d.Total);
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Fetching {0} mod(s) from the host: {1} of {2} KB",
                downloads.Count, done / 1024, Math.Max(done, total) / 1024);
        }

        // The caption is empty when nothing is outstanding.
        return _requested.Count == 0 ? "" : "Asking the host for the room's mods...";
    }
}
