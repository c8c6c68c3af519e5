using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using PellaDex.Ui;

namespace PellaDex.Host.Update;

/// <summary>
/// Looks for a newer copy of PellaDex and puts one in, on a thread of its own.
///
/// <para>
/// The question goes out on a task, so the program stays on screen, and
/// <see cref="Follow"/> is asked about once a frame and answers when there is
/// something to say: that a newer version is out, how the download is going, or that
/// the question was not answered.
/// </para>
/// </summary>
internal sealed class Updater : IDisposable
{
    /// <summary>
    /// The whole check, fetching the feed and picking a release, must finish within twenty seconds,
    /// because the client's own timeout is switched off.
    /// </summary>
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(20);

    private readonly HttpClient _http;
    private readonly string _folder;
    private readonly object _gate = new();

    private Task<ReleaseInfo>? _check;
    private Task? _installing;
    private CancellationTokenSource? _cancel;

    private ReleaseInfo? _found;
    private string _status = "";
    private double _progress;
    private bool _installed;

    /// <summary>Whether the check reports its outcome even when there is nothing new or it failed.</summary>
    private bool _checkSaysNewest;

    /// <summary>Whether the update went in through the Flatpak portal, so the restart goes through it too.</summary>
    private bool _viaFlatpak;

    /// <summary>Whether the update is going in through the Flatpak portal.</summary>
    private bool _throughFlatpak;

    /// <summary>Which copy of PellaDex this is.</summary>
    public ReleaseVersion Running { get; init; } = AppVersion.Current;

    public Updater(string install, HttpMessageHandler? handler = null)
    {
        _folder = install;
        _http = handler is null ? new HttpClient() : new HttpClient(handler);
        // With no client-wide timeout a long download is never cut short; the check is bounded by
        // _timeout and the download by the cancel token.
        _http.Timeout = Timeout.InfiniteTimeSpan;
        _http.DefaultRequestHeaders.UserAgent.Add(
            new System.Net.Http.Headers.ProductInfoHeaderValue("PellaDex", AppVersion.Current.ToString()));
    }

    /// <summary>Starts a check, unless one is already under way or an update is going in.</summary>
    public void Check(bool preReleases, bool say)
    {
        // A second call while a check or an install is running is ignored, so two checks never
        // race to set _found.
        if (_check is { IsCompleted: false }) return;
        if (_installing is { IsCompleted: false }) return;

        // Kept for Follow, which only reads it once the check has finished.
        _checkSaysNewest = say;
        SetStatus(say ? "Checking for updates..." : "");
        _check = Task.Run(async () =>
        {
            using var timeout = new CancellationTokenSource(_timeout);
            var feed = await ReleaseFeed.FetchAsync(_http, timeout.Token).ConfigureAwait(false);
            return ReleaseFeed.Newest(feed, Running, preReleases, ReleaseFeed.Platform);
        });
    }

    /// <summary>Starts putting <see cref="_found"/> in, from wherever it is being fetched from.</summary>
    public void Install()
    {
        if (_found is not { } release) return;
        if (_installing is { IsCompleted: false }) return;

        // The portal is used only from inside the sandbox; a Flatpak copy seen from outside falls
        // through to the instructions below.
        if (InstallFolder.Packaged(_folder) is "Flatpak" && FlatpakPortal.Inside)
        {
            _throughFlatpak = true;
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            _progress = 0;
            SetStatus($"Downloading PellaDex {release.Version}... {0}%");
            _installing = Task.Run(async () =>
            {
                await FlatpakPortal.UpdateAsync(
                    percent => Downloaded(release, percent),
                    token).ConfigureAwait(false);

                // Under _gate because Follow reads _installed on the frame thread.
                lock (_gate)
                {
                    _viaFlatpak = true;
                    _installed = true;
                }
            });
            return;
        }

        string? owner = InstallFolder.Packaged(_folder);
        if (owner is not null)
        {
            string telling = owner switch
            {
                "Flatpak" => string.Format(CultureInfo.InvariantCulture,
                    "This copy of PellaDex is a Flatpak, so your system brings PellaDex {0}: through your software center's updates, or run flatpak update.",
                    release.Version),
                "deb" => string.Format(CultureInfo.InvariantCulture,
                    "This copy of PellaDex came from its .deb package, so your system's updates bring PellaDex {0}: Software Updater, or sudo apt update && sudo apt upgrade.",
                    release.Version),
                _ => string.Format(CultureInfo.InvariantCulture,
                    "This copy of PellaDex came from a {0} package. Install PellaDex {1} the way you installed it.",
                    owner, release.Version),
            };
            SetStatus(telling);
            // An already finished task, so the next Follow clears it and Busy goes false while the
            // instructions stay as the status.
            _installing = Task.CompletedTask;
            return;
        }
        if (!InstallFolder.Writable(_folder))
        {
            SetStatus($"PellaDex cannot change the folder it is installed in. Download the update from {release.Page} instead.");
            _installing = Task.CompletedTask;
            return;
        }

        _cancel = new CancellationTokenSource();
        CancellationToken cancel = _cancel.Token;
        _progress = 0;
        SetStatus($"Downloading PellaDex {release.Version}... {0}%");
        var progress = new DownloadProgress(percent => Downloaded(release, percent));
        _installing = Task.Run(async () =>
        {
            string downloaded = await UpdateInstaller.DownloadAsync(_http, release, _folder, progress, cancel).ConfigureAwait(false);
            // Checked between steps so that a cancel arriving during the download stops before
            // Swap touches the install folder.
            cancel.ThrowIfCancellationRequested();

            SetStatus($"Installing PellaDex {release.Version}...");
            string? unpacked = UpdateInstaller.Unpack(downloaded);
            cancel.ThrowIfCancellationRequested();
            UpdateInstaller.Swap(_folder, unpacked);

            // Set only after Swap returns, so Follow never reports an update as installed when the
            // swap threw.
            lock (_gate) _installed = true;
        });
    }

    /// <summary>Asks whatever is under way to stop.</summary>
    public void Cancel() => _cancel?.Cancel();

    /// <summary>
    /// Called once a frame: fills in <paramref name="state"/> with the running and available
    /// versions, the progress and the status, and answers whether an update has gone in.
    /// </summary>
    public bool Follow(UpdateState state)
    {
        state.Running = Running.ToString();

        // A task's Result is read only once IsCompleted, so a frame never blocks; clearing _check
        // means each outcome is reported once.
        if (_check is { IsCompleted: true } finished)
        {
            _check = null;
            if (finished.IsCompletedSuccessfully)
            {
                _found = finished.Result;
                state.Available = _found?.Version.ToString();
                SetStatus(_found is { } release
                    ? (release.IsPreRelease
                        ? $"PellaDex {release.Version} (a pre-release) is out."
                        : $"PellaDex {release.Version} is out.")
                    : _checkSaysNewest ? "It is the newest." : "");
            }
            else
            {
                SetStatus(_checkSaysNewest
                    ? $"Could not check for updates: {Reason(finished.Exception)}"
                    : "");
            }
        }

        if (_installing is { IsCompleted: true } done)
        {
            _installing = null;
            if (!done.IsCompletedSuccessfully)
            {
                // A cancelled token can surface as some other exception from inside the download,
                // so the token's own state also counts as a cancel.
                SetStatus(done.IsCanceled || (_cancel?.IsCancellationRequested ?? false)
                    ? "The update was cancelled; nothing changed."
                    : _throughFlatpak
                        ? $"The update did not go in, and nothing changed: {Reason(done.Exception)}. Update PellaDex with your package manager instead: your software center's updates, or run flatpak update."
                        : $"The update did not go in, and nothing changed: {Reason(done.Exception)}");

                // Runs only after a failed or cancelled install, never after a successful one.
                UpdateInstaller.CleanUp(_folder);
            }
        }

        // Busy, progress and status are read together under the lock, so a frame never pairs the
        // status of one step with the progress of another.
        lock (_gate)
        {
            state.Busy = _check is not null || _installing is not null;
            state.Progress = _progress;
            state.Status = _status;
            return _installed;
        }
    }

    /// <summary>
    /// Starts the copy which is now installed, handing it the arguments this one was given;
    /// after an update through the Flatpak portal, the portal starts it.
    /// </summary>
    public bool Restart()
    {
        try
        {
            // The first element is the program itself; only the rest are passed on.
            string[] arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
            if (_viaFlatpak)
                return FlatpakPortal.StartLatest(arguments);

            // Without the shell, ArgumentList reaches the new process word for word, and it starts
            // in the install folder.
            var start = new ProcessStartInfo(InstallFolder.Program(_folder)) { UseShellExecute = false, WorkingDirectory = _folder };
            foreach (string argument in arguments)
                start.ArgumentList.Add(argument);
            return Process.Start(start) is not null;
        }
        catch (Exception reason) when (reason is System.ComponentModel.Win32Exception or IOException)
        {
            // Only a failure to start is caught here; the caller gets false.
            Console.Error.WriteLine($"Could not start the updated game: {reason.Message}");
            return false;
        }
    }

    public void Dispose()
    {
        _cancel?.Dispose();
        _http.Dispose();
    }

    private void SetStatus(string text)
    {
        lock (_gate) _status = text;
    }

    private void Downloaded(ReleaseInfo release, int percent)
    {
        lock (_gate)
        {
            // The percentage becomes a fraction for the progress bar: 45 gives 0.45.
            _progress = percent / 100.0;
            _status = $"Downloading PellaDex {release.Version}... {percent}%";
        }
    }

    /// <summary>
    /// Task failures come wrapped in an AggregateException, and the inner exception holds the
    /// readable message; with no exception the reason is "".
    /// </summary>
    private static string Reason(AggregateException? e) =>
        (e?.InnerException ?? e)?.Message ?? "";
}
