/*
 * Holds the setup screen's state and runs the import on a background task. The constructor fills
 * the choices from the found copies. A selection or a dialog answer sets Path, and OnImport checks
 * it before starting the import routine with a progress reporter and a log writer. The worker only
 * stores its latest report under _progressGate. Tick, called on each frame, copies that report
 * into Progress and Status, and once the task ends it clears Busy and either sets Done or shows
 * why the import stopped. While Busy, browsing, picking, quitting and a second import are all
 * ignored.
 */
using System.Collections.ObjectModel;
using PellaDex.Data.Import;
using PellaDex.Data.Install;
using PellaDex.Forms;

namespace PellaDex.Ui.Setup;

/// <summary>The state of the setup screen: the game copies found, the folder to
/// import from, and the working of an import — its percentage and the step of
/// it — read on every frame by the host.</summary>
public sealed class SetupModel : Observable
{
    /// <summary>
    /// The routine takes the source path, a progress sink and a log writer, returns true on
    /// success, and runs on a worker thread.
    /// </summary>
    private readonly Func<string, IProgress<ImportProgress>?, TextWriter?, bool> _import;
    /// <summary>
    /// Kept beside Found so that FoundIndex maps back to a path.
    /// </summary>
    private readonly IReadOnlyList<string> _installs;

    /// <summary>Asked of the host to collect a folder with a folder dialog.</summary>
    public event Action? FolderWanted;

    /// <summary>Asked of the host to collect GOG's installer with its dialog.</summary>
    public event Action? InstallerWanted;

    public SetupModel(IReadOnlyList<string> installs, Func<string, IProgress<ImportProgress>?, TextWriter?, bool> import, bool galaxyStubFound = false)
    {
        _installs = installs;
        _import = import;
        ObservableCollection<string> copies = [];
        foreach (string install in installs)
        {
            copies.Add(install);
        }
        Found = copies;
        // -1 means nothing is selected; otherwise the first copy is selected and its path filled
        // in.
        FoundIndex = installs.Count > 0 ? 0 : -1;
        Path = installs.Count > 0 ? installs[0] : "";
        // The message depends on the case: a copy was found, only the small stub installer was
        // found, or nothing was found.
        Status = installs.Count > 0
            ? "Found your game. Press IMPORT, or pick another copy."
            : galaxyStubFound
            ? "Only GOG's small Galaxy installer was found, and it holds none of the game. In your GOG library, download the offline backup installer (setup_pax_imperia_....exe), then pick it here."
            : "No copy of the game was found on this machine. Pick its folder, or GOG's offline installer.";
    }

    public ObservableCollection<string> Found { get; }
    private int _foundIndex;
    public int FoundIndex
    {
        get => _foundIndex;
        set
        {
            // Path follows the selection only when the index really changed, is in range and no
            // import is running; an index of -1 is stored but leaves Path as it is.
            if (Set(ref _foundIndex, value) && value >= 0 && value < _installs.Count && !Busy)
            {
                Path = _installs[value];
            }
        }
    }

    private string _path = "";
    public string Path
    {
        get => _path;
        set
        {
            // CanImport depends on Path, so a real change to Path also announces CanImport.
            if (Set(ref _path, value))
            {
                Changed(nameof(CanImport));
            }
        }
    }

    private string _status = "";
    public string Status
    {
        get => _status;
        private set => Set(ref _status, value);
    }

    private int _progress;
    public int Progress
    {
        get => _progress;
        private set => Set(ref _progress, value);
    }

    private bool _busy;
    public bool Busy
    {
        get => _busy;
        private set
        {
            // Idle and CanImport depend on Busy and are announced only on a real change.
            if (Set(ref _busy, value))
            {
                Changed(nameof(Idle));
                Changed(nameof(CanImport));
            }
        }
    }

    public bool Idle => !Busy;
    /// <summary>
    /// A path of only spaces cannot be imported.
    /// </summary>
    public bool CanImport => !Busy && Path.Trim().Length > 0;
    /// <summary>
    /// Done and Quit raise no change notice; the host has to read them itself.
    /// </summary>
    public bool Done { get; private set; }
    public bool Quit { get; private set; }
    private readonly object _progressGate = new();
    private ImportProgress _latest = new(0, "");
    /// <summary>
    /// A new log is made for each run, so a failure message comes from the current run's log.
    /// </summary>
    private StringWriter _log = new();
    /// <summary>
    /// Set while an import task is pending; Tick clears it once the task has completed.
    /// </summary>
    private Task<bool>? _running;

    public void OnBrowseFolder()
    {
        if (!Busy)
        {
            FolderWanted?.Invoke();
        }
    }

    public void OnBrowseInstaller()
    {
        if (!Busy)
        {
            InstallerWanted?.Invoke();
        }
    }

    /// <summary>The host's answer to either dialog.</summary>
    public void Picked(string? path)
    {
        // A null answer, or any answer during an import, changes nothing.
        if (path is null || Busy)
        {
            return;
        }
        Path = path;
        // An existing .exe is checked at once, so a wrong installer is reported before IMPORT is
        // pressed.
        Status = IsExe(path) ? InstallerStatus(path) ?? "Press IMPORT to read the game from there." : "Press IMPORT to read the game from there.";
    }

    public void OnImport()
    {
        if (!CanImport)
        {
            return;
        }
        string source = Path.Trim();
        // An existing .exe is judged by its installer kind; any other path must resolve as a game
        // folder.
        if (IsExe(source))
        {
            // A .exe must be GOG's offline installer.
            if (InstallerStatus(source) is { } error)
            {
                Status = error;
                return;
            }
        }
        else if (GameInstall.Resolve(source) is null)
        {
            Status = "That is not the game's folder: pick the folder holding Pax Imperia.exe, or GOG's offline installer (setup_pax_imperia_....exe).";
            return;
        }
        // State is reset before the task starts, so the first Tick cannot show values from an
        // earlier run.
        Busy = true;
        Progress = 0;
        Status = "Starting...";
        _log = new StringWriter();
        // This uses the same lock the reporter writes under.
        lock (_progressGate)
        {
            _latest = new ImportProgress(0, "");
        }
        Latest progress = new(this);
        // Wrapped because the worker writes to the log from its own thread.
        TextWriter log = TextWriter.Synchronized(_log);
        // Task.Run keeps the import off the calling thread; Tick picks up its completion.
        _running = Task.Run(() => _import(source, progress, log));
    }

    /// <summary>
    /// Keeps only the newest report: reports that arrive between two ticks overwrite each other
    /// instead of queuing up.
    /// </summary>
    private sealed class Latest(SetupModel model) : IProgress<ImportProgress>
    {
        public void Report(ImportProgress value)
        {
            lock (model._progressGate)
            {
                model._latest = value;
            }
        }
    }

    /// <summary>
    /// The file must exist, so a typed path to a missing .exe is treated as a folder and fails to
    /// resolve.
    /// </summary>
    private static bool IsExe(string path) =>
        File.Exists(path) && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why the GOG file cannot be read — null for its offline installer.</summary>
    private static string? InstallerStatus(string path) =>
        InstallerCheck.Identify(path) switch
        {
            InstallerKind.Offline => null,
            InstallerKind.GalaxyStub => "That is GOG's small Galaxy installer, which only downloads the game and holds none of it. In your GOG library, download the offline backup installer (setup_pax_imperia_....exe) and pick that.",
            _ => "That is not GOG's offline installer for the game: pick setup_pax_imperia_....exe from your GOG library's offline backup downloads, or the installed game's folder.",
        };

    public void OnQuit()
    {
        // Quitting is ignored while an import runs.
        if (!Busy)
        {
            Quit = true;
        }
    }

    public void Tick()
    {
        // Either no import was started or the last one has already been handled.
        if (_running is null)
        {
            return;
        }
        ImportProgress progress;
        // The report is copied under the lock, and the rest of the method works on that copy.
        lock (_progressGate)
        {
            progress = _latest;
        }
        // The fraction is scaled to thousandths and truncated: 0.4567 gives 456.
        Progress = (int)(progress.Fraction * 1000);
        // An empty step leaves the previous status in place.
        if (progress.Step is { Length: > 0 })
        {
            Status = progress.Step + "...";
        }
        if (!_running.IsCompleted)
        {
            return;
        }
        // A faulted or cancelled task counts as a failure, and Result is read only after a
        // successful finish.
        bool ok = _running.IsCompletedSuccessfully && _running.Result;
        // For a faulted task this is its exception's inner message; it is null when the routine
        // returned false.
        string? error = _running.Exception?.InnerException?.Message;
        _running = null;
        Busy = false;
        if (ok)
        {
            Done = true;
        }
        else
        {
            // With no exception, the last non-blank log line is the reason: a log of
            // "a\nreading\n\n" gives "reading".
            string[] lines = _log.ToString().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            // With no exception and an empty log, only the prefix is shown.
            Status = "The import stopped: " + (error ?? lines.LastOrDefault() ?? "");
            Progress = 0;
        }
    }
}
