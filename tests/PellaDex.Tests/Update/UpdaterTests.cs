/*
 * Drives the updater the way the window loop does (a check or install call, then repeated Follow
 * calls that write into one UpdateState) against a local HTTP release feed, over a scratch copy of
 * version 1.0.0 of the game. Each test sets the process-wide ReleaseFeed.Address and
 * InstallFolder.Root to its own temporary folder and server, and Dispose puts them back. Settle
 * and FollowTo poll Follow every 10 ms with a 20-second deadline. The tests then compare the
 * install folder's files before and after, and check the status text for each outcome: up to date,
 * newer, failed, refused, cancelled, swapped in, .deb, Flatpak and portal.
 */
using PellaDex.Host.Update;
using PellaDex.Host.Update.DBus;
using PellaDex.StandIn.Feed;
using PellaDex.Ui;

namespace PellaDex.Tests.Update;

/// <summary>The updater as the window loop drives it (Check or Install, then Follow once a frame)
/// against the stand-in feed, on a copy of the game in a scratch folder. ReleaseFeed.Address and
/// InstallFolder.Root are shared, so these run one at a time.</summary>
[Collection(nameof(UpdaterTests))]
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// The same text is expected for all three bad releases in the refusal test, whether the size
    /// is short, the size is long or the hash differs.
    /// </summary>
    const string Mismatch = "The update did not go in, and nothing changed: the download does not match the release (its size or SHA-256 differs)";

    /// <summary>
    /// xUnit builds a new instance for each Fact, so every test gets its own scratch folder, and
    /// Dispose deletes it.
    /// </summary>
    readonly string _temp = Directory.CreateTempSubdirectory("pelladex-update-").FullName;
    readonly string _install;
    /// <summary>
    /// Follow writes into this one state for the whole test, so a second Check overwrites the
    /// Status and Available left by the first.
    /// </summary>
    readonly UpdateState _state = new();
    /// <summary>
    /// Feed servers and updaters made during a test are collected here so that Dispose can release
    /// all of them, including the three of each made by the refusal test.
    /// </summary>
    readonly List<IDisposable> _owned = [];

    public UpdaterTests()
    {
        _install = Copy(Path.Combine(_temp, "install"));
        // Points the updater's view of the file system root at scratch space, so the dpkg lists
        // and .flatpak-info that the tests write are found there instead of under the real /.
        InstallFolder.Root = Directory.CreateDirectory(Path.Combine(_temp, "root")).FullName;
    }

    /// <summary>A copy of version 1.0.0 of the game in the folder.</summary>
    static string Copy(string folder)
    {
        // data/kept.txt is checked after a swap to still read "kept", and PellaDex.Host is checked
        // to have moved under the work folder's "old".
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "PellaDex.Host"), "old program");
        File.WriteAllText(Path.Combine(folder, "version.txt"), "1.0.0\n");
        File.WriteAllText(Path.Combine(folder, "data", "kept.txt"), "kept");
        return folder;
    }

    FeedServer Feed(params Release[] releases)
    {
        var server = new FeedServer(0, releases);
        _owned.Add(server);
        // The last Feed call wins, which the refusal test relies on when it starts a new server
        // for each wrong release.
        ReleaseFeed.Address = server.Address;
        return server;
    }

    Updater Updater(string? folder = null)
    {
        // Running matches version.txt, so 0.9.0 and 1.0.0 in the feed are not newer and the check
        // reports "It is the newest."
        var updater = new Updater(folder ?? _install) { Running = new(1, 0, 0) };
        _owned.Add(updater);
        return updater;
    }

    /// <summary>Follows a frame every 10 ms until nothing is under way; whether the update is in.</summary>
    bool Settle(Updater updater)
    {
        // The deadline keeps a stuck updater from hanging the run, and the assert below turns it
        // into a failure with a message.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        bool installed;
        do
        {
            Thread.Sleep(10);
            // Only the value from the last frame is kept, which is the frame on which Busy went
            // false.
            installed = updater.Follow(_state);
        }
        while (_state.Busy && DateTime.UtcNow < deadline);
        Assert.False(_state.Busy, "the updater never settled");
        return installed;
    }

    /// <summary>Follows until the download is at least <paramref name="part"/> done.</summary>
    void FollowTo(Updater updater, double part)
    {
        // This makes no assertion of its own; callers check Busy and Progress afterwards.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        do
        {
            Thread.Sleep(10);
            updater.Follow(_state);
        }
        while (_state.Progress < part && DateTime.UtcNow < deadline);
    }

    /// <summary>A check saying what it found, then Update Now, as the options screen does them.</summary>
    void CheckAndInstall(Updater updater)
    {
        // The check must settle before Available is set, and Install is only called once a release
        // has been found.
        updater.Check(preReleases: false, say: true);
        Settle(updater);
        Assert.NotNull(_state.Available);
        updater.Install();
    }

    /// <summary>
    /// Maps each file's path relative to the folder to its text, so Assert.Equal on two snapshots
    /// compares both the file set and the contents.
    /// </summary>
    static Dictionary<string, string> Files(string folder) => Directory
        .EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .ToDictionary(file => Path.GetRelativePath(folder, file), File.ReadAllText);

    [Fact]
    public void Check_says_the_copy_is_the_newest()
    {
        Feed(new Release("0.9.0", FeedServer.Generated("0.9.0")), new Release("1.0.0", FeedServer.Generated("1.0.0")));
        var updater = Updater();

        updater.Check(preReleases: true, say: true);
        Settle(updater);
        Assert.Equal(("1.0.0", null, "It is the newest."), (_state.Running, _state.Available, _state.Status));

        // The check at start says nothing when there is nothing to say.
        updater.Check(preReleases: true, say: false);
        Settle(updater);
        Assert.Equal("", _state.Status);
    }

    [Fact]
    public void Check_names_the_newer_version_and_a_pre_release_only_when_allowed()
    {
        Feed(new Release("1.1.0", FeedServer.Generated("1.1.0")),
            new Release("1.2.0-beta.10", FeedServer.Generated("1.2.0-beta.10"), preRelease: true),
            new Release("1.2.0-beta.2", FeedServer.Generated("1.2.0-beta.2"), preRelease: true));
        var updater = Updater();

        // say is false here, but a newer release is still reported, because there is something to
        // say.
        updater.Check(preReleases: false, say: false);
        Settle(updater);
        Assert.Equal(("1.1.0", "PellaDex 1.1.0 is out."), (_state.Available, _state.Status));

        // Pre-release ordering compares numeric identifiers as numbers, so beta.10 (10) beats
        // beta.2 (2), even though "beta.2" sorts later as text. Both beat 1.1.0 because 1.2.0 is
        // higher.
        updater.Check(preReleases: true, say: true);
        Settle(updater);
        Assert.Equal(("1.2.0-beta.10", "PellaDex 1.2.0-beta.10 (a pre-release) is out."), (_state.Available, _state.Status));
    }

    [Fact]
    public void Check_says_why_it_failed()
    {
        var server = Feed(new Release("1.1.0", FeedServer.Generated("1.1.0")));
        var updater = Updater();

        // Only the file name changes, so the server still answers, but with 404, which appears in
        // the status.
        ReleaseFeed.Address = server.Address.Replace("releases.json", "missing.json");
        updater.Check(preReleases: false, say: true);
        Settle(updater);
        Assert.StartsWith("Could not check for updates: ", _state.Status);
        Assert.Contains("404", _state.Status);
        Assert.Null(_state.Available);

        ReleaseFeed.Address = null;
        updater.Check(preReleases: false, say: true);
        Settle(updater);
        Assert.Equal("Could not check for updates: no update feed is set (updateFeed in config.json)", _state.Status);
    }

    [Fact]
    public void Downloading_shows_progress()
    {
        // The padding adds 1 << 20 = 1,048,576 bytes, so the download is large enough to catch
        // part way.
        var server = Feed(new Release("1.1.0", FeedServer.Generated("1.1.0", padding: 1 << 20)));
        server.Hold = new TaskCompletionSource();
        var updater = Updater();
        CheckAndInstall(updater);

        // The feed holds the second half back, so the download waits at about half way.
        FollowTo(updater, 0.45);
        Assert.True(_state.Busy);
        Assert.InRange(_state.Progress, 0.45, 0.55);
        // The percentage is Progress times 100, rounded; for example, 0.47 shows as 47%.
        Assert.Equal($"Downloading PellaDex 1.1.0... {Math.Round(_state.Progress * 100)}%", _state.Status);

        server.Hold.SetResult();
        Assert.True(Settle(updater));
        Assert.Equal(1.0, _state.Progress);
    }

    [Fact]
    public void A_download_whose_size_or_SHA_256_differs_is_refused_and_nothing_changes()
    {
        var before = Files(_install);
        var bundle = FeedServer.Generated("1.1.0");
        foreach (var wrong in new[]
        {
            new Release("1.1.0", bundle) { Size = bundle.Length - 1 },
            new Release("1.1.0", bundle) { Size = bundle.Length + 1 },
            new Release("1.1.0", bundle) { Sha256 = new string('0', 64) },
        })
        {
            Feed(wrong);
            var updater = Updater();
            CheckAndInstall(updater);

            // Each wrong release is refused, and the folder snapshot taken before the loop must
            // still match after every attempt.
            Assert.False(Settle(updater));
            Assert.Equal(Mismatch, _state.Status);
            Assert.Equal(before, Files(_install));
        }
    }

    [Fact]
    public void A_good_download_is_swapped_in_and_the_restart_starts_the_new_copy()
    {
        Feed(new Release("1.1.0", FeedServer.Generated("1.1.0")));
        var updater = Updater();
        CheckAndInstall(updater);

        Assert.True(Settle(updater));
        Assert.Equal("1.1.0\n", File.ReadAllText(Path.Combine(_install, "version.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(_install, "data", "kept.txt")));
        // The replaced files are kept under the work folder's "old".
        Assert.Equal("old program", File.ReadAllText(Path.Combine(_install, UpdateInstaller.WorkFolder, "old", "PellaDex.Host")));

        // The new PellaDex.Host is a script writing its version and working folder beside itself.
        var marker = Path.Combine(_install, "restarted.txt");
        Assert.True(updater.Restart());
        // Restart only launches the new copy, so the test waits up to 20 seconds for the script's
        // marker file.
        for (var deadline = DateTime.UtcNow.AddSeconds(20); !File.Exists(marker) && DateTime.UtcNow < deadline;)
            Thread.Sleep(20);
        // The marker can exist before its line is written, so a short pause comes before it is
        // read.
        Thread.Sleep(100);
        Assert.Equal($"1.1.0 {_install}\n", File.ReadAllText(marker));
    }

    [Fact]
    public void Cancelling_leaves_everything_as_it_was()
    {
        var before = Files(_install);
        var server = Feed(new Release("1.1.0", FeedServer.Generated("1.1.0", padding: 1 << 20)));
        server.Hold = new TaskCompletionSource();
        var updater = Updater();
        CheckAndInstall(updater);
        FollowTo(updater, 0.45);
        // The work folder exists while the download is under way, and cancelling must remove it
        // again.
        Assert.True(Directory.Exists(Path.Combine(_install, UpdateInstaller.WorkFolder)));

        updater.Cancel();
        Assert.False(Settle(updater));
        Assert.Equal("The update was cancelled; nothing changed.", _state.Status);
        Assert.Equal(before, Files(_install));
        Assert.False(Directory.Exists(Path.Combine(_install, UpdateInstaller.WorkFolder)));
    }

    [Fact]
    public void An_unwritable_folder_a_deb_copy_and_a_Flatpak_copy_each_get_their_own_message()
    {
        var server = Feed(new Release("1.1.0", FeedServer.Generated("1.1.0")));
        var before = Files(_install);
        string Tried(string folder)
        {
            var updater = Updater(folder);
            CheckAndInstall(updater);
            Assert.False(Settle(updater));
            return _state.Status;
        }

        // Nobody, root included, may make a file in /proc.
        Assert.Equal($"PellaDex cannot change the folder it is installed in. Download the update from http://127.0.0.1:{server.Port}/releases/1.1.0 instead.",
            Tried("/proc"));

        // A dpkg list under the scratch root that names the install folder and its PellaDex.Host
        // makes this copy count as installed from a .deb.
        var dpkg = Directory.CreateDirectory(Path.Combine(InstallFolder.Root, "var", "lib", "dpkg", "info")).FullName;
        File.WriteAllLines(Path.Combine(dpkg, "pelladex.list"), ["/.", "/usr", _install, Path.Combine(_install, "PellaDex.Host")]);
        Assert.Equal("This copy of PellaDex came from its .deb package, so your system's updates bring PellaDex 1.1.0: Software Updater, or sudo apt update && sudo apt upgrade.",
            Tried(_install));
        // The snapshot from before the /proc attempt still matches after the .deb refusal.
        Assert.Equal(before, Files(_install));

        // A Flatpak's files seen from outside its sandbox.
        var flatpak = Copy(Path.Combine(_temp, "flatpak", "app", "org.pelladex.PellaDex", "x86_64", "stable", "1a2b", "files"));
        Assert.Equal("This copy of PellaDex is a Flatpak, so your system brings PellaDex 1.1.0: through your software center's updates, or run flatpak update.",
            Tried(flatpak));
        // The Flatpak case is refused before any work folder is made.
        Assert.False(Directory.Exists(Path.Combine(flatpak, UpdateInstaller.WorkFolder)));
    }

    [Fact]
    public void A_Flatpak_copy_in_its_sandbox_updates_through_the_portal_over_DBus()
    {
        Feed(new Release("1.1.0", FeedServer.Generated("1.1.0")));
        // An .flatpak-info file at the root marks the copy as running inside its sandbox, so the
        // update goes to the portal instead of the folder.
        File.WriteAllText(Path.Combine(InstallFolder.Root, ".flatpak-info"), "[Application]\nname=org.pelladex.PellaDex\n");
        var before = Files(_install);
        (bool, List<DBusMessage>) Portal(string socket, params string[] signals)
        {
            // Each call uses its own socket name ("bus", "bus2"), and the bus answers with the
            // given signals.
            using var bus = new PortalBus(Path.Combine(_temp, socket), signals);
            // The session bus variable is process-wide, so it is saved here and restored in
            // finally so other tests are not pointed at this bus.
            var session = Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS");
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", bus.Address);
            try
            {
                var updater = Updater();
                CheckAndInstall(updater);
                return (Settle(updater), bus.Calls);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", session);
            }
        }

        var (installed, calls) = Portal("bus", DBusTests.Progress45, DBusTests.ProgressDone);
        Assert.True(installed);
        Assert.Equal((1.0, "Downloading PellaDex 1.1.0... 100%"), (_state.Progress, _state.Status));
        // The updater says Hello, creates an update monitor, then calls Update on it, in that
        // order.
        Assert.Equal([("org.freedesktop.DBus", "Hello"), ("org.freedesktop.portal.Flatpak", "CreateUpdateMonitor"),
            ("org.freedesktop.portal.Flatpak.UpdateMonitor", "Update")], calls.Select(c => (c.Interface, c.Member)));
        Assert.Equal(DBusTests.Monitor, calls[2].Path);
        // Update gets an empty parent window string and an empty options dictionary.
        Assert.Equal(["", new Dictionary<string, object>()], calls[2].Body);

        // The same signal with status 3: the portal could not put it in.
        (installed, _) = Portal("bus2", DBusTests.Progress45, DBusTests.ProgressDone[..^8] + "03000000");
        Assert.False(installed);
        Assert.Equal("The update did not go in, and nothing changed: the Flatpak portal could not install it. Update PellaDex with your package manager instead: your software center's updates, or run flatpak update.",
            _state.Status);
        // The portal puts the new version in; the game's own folder is left alone.
        Assert.Equal(before, Files(_install));
    }

    public void Dispose()
    {
        // Releasing servers and updaters, then restoring both globals, lets the next test start
        // clean before the scratch folder is deleted.
        foreach (var owned in _owned)
            owned.Dispose();
        ReleaseFeed.Address = null;
        InstallFolder.Root = "/";
        Directory.Delete(_temp, true);
    }
}
