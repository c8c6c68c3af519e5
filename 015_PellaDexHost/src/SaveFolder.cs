using PellaDex.Ai;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Saving.Original;
using PellaDex.Ui;

namespace PellaDex.Host;

/// <summary>The player's games: one per file in Saved Games.</summary>
internal sealed class SaveFolder : ISaveGames
{
    public const string FolderName = "Saved Games";
    public const string Extension = ".hgsave";

    private readonly string folder;
    private readonly GameLauncher launcher;
    private readonly TextWriter errors;

    // Old saves' mods, read again only when the file changes.
    private readonly Dictionary<string, (DateTime Written, IReadOnlyList<string> Mods)> _oldSaveMods = [];

    public SaveFolder(string folder, GameLauncher launcher, TextWriter errors)
    {
        this.folder = folder;
        this.launcher = launcher;
        this.errors = errors;
    }

    public IReadOnlyList<string> Names()
    {
        if (!Directory.Exists(folder))
        {
            return [];
        }

        List<string> names = [];
        foreach (string path in Directory.EnumerateFiles(folder))
        {
            try
            {
                using var stream = File.OpenRead(path);
                // Only files with the extension are tested as new saves; every other file is
                // tested as an original save.
                bool isASave = path.EndsWith(Extension, StringComparison.Ordinal)
                    ? SaveFile.IsSave(stream)
                    : OriginalSave.IsSave(stream);

                if (isASave)
                {
                    names.Add(Path.GetFileNameWithoutExtension(path));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A file on the way out, an unreadable one: not one of ours either way.
            }
        }

        // "a.hgsave" and an original "a" both give the name "a"; it is listed once.
        names = [.. names.Distinct()];
        names.Sort(StringComparer.Ordinal);
        return names;
    }

    public IReadOnlyList<string>? ModsOf(string name)
    {
        string path = PathOf(name);
        if (!File.Exists(path))
        {
            // An original save has no mod list, so it yields an empty one. Null means no save by
            // this name.
            return File.Exists(OriginalPathOf(name)) ? [] : null;
        }

        try
        {
            // A newer save lists its mods in a chunk of its own; an older one cannot, and has to be read
            // to be known.
            using (FileStream stream = File.OpenRead(path))
            {
                // A mods chunk answers directly and is never cached.
                if (SaveFile.ReadMods(stream) is { } mods)
                {
                    return mods;
                }
            }

            DateTime modified = File.GetLastWriteTimeUtc(path);
            // The cache is keyed by path and kept only while the write time is unchanged.
            if (_oldSaveMods.TryGetValue(path, out var cached) && cached.Written == modified)
            {
                return cached.Mods;
            }

            using (FileStream stream = File.OpenRead(path))
            {
                // No computer player is given, since only the mod list is wanted.
                var read = SaveFile.Read(stream, launcher.Tables, null, [typeof(SavedSession).Assembly]);
                // A file that reads as something other than a session is cached as using no mods.
                IReadOnlyList<string> mods = (read as SavedSession)?.Game.Mods.ToList() ?? [];
                _oldSaveMods[path] = (modified, mods);
                return mods;
            }
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentOutOfRangeException or InvalidCastException)
        {
            // Unreadable, or not a save at all: nothing to say.
            return null;
        }
    }

    public bool Save(string name, SavedSession session)
    {
        try
        {
            Directory.CreateDirectory(folder);

            // Through a stand-in and a move, so the file the player has under this name is either
            // the old one or the whole new one: never a half of one.
            string path = PathOf(name);
            // A ".new" left by a failed write is overwritten by File.Create the next time.
            string incoming = path + ".new";
            using (FileStream stream = File.Create(incoming))
            {
                SaveFile.Write(stream, session, launcher.Tables, mods: session.Game.Mods);
            }

            File.Move(incoming, path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            errors.WriteLine($"Could not save or delete the game {name}: {e.Message}");
            return false;
        }
    }

    public SavedSession? Load(string name)
    {
        try
        {
            // When both kinds exist under one name, the new-format save wins; Delete prefers it
            // the same way.
            if (!File.Exists(PathOf(name)) && File.Exists(OriginalPathOf(name)))
            {
                using FileStream original = File.OpenRead(OriginalPathOf(name));
                return FromOriginal(original);
            }

            using FileStream stream = File.OpenRead(PathOf(name));
            var session = SaveFile.Read(stream, launcher.Tables, new ComputerPlayer(), [typeof(SavedSession).Assembly]) as SavedSession;
            if (session is not null)
            {
                launcher.Mods.Resume(session.Game);
            }

            return session;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
            or ArgumentOutOfRangeException or InvalidCastException)
        {
            // One more data file that does not load: nothing more than a game not loaded.
            errors.WriteLine($"Could not load the game {name}: {e.Message}");
            return null;
        }
    }

    public void Delete(string name)
    {
        try
        {
            File.Delete(File.Exists(PathOf(name)) ? PathOf(name) : OriginalPathOf(name));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            errors.WriteLine($"Could not save or delete the game {name}: {e.Message}");
        }
    }

    /// <summary>An original save, brought in as a session: the game, its current star and its selection.</summary>
    private SavedSession FromOriginal(Stream file)
    {
        (Game game, int star, int selectionId) loaded;
        try
        {
            loaded = OriginalSave.Load(file, launcher.Tables, new ComputerPlayer());
        }
        catch (Exception e) when (e is not OutOfMemoryException and not InvalidDataException)
        {
            throw new InvalidDataException(e.Message, e);
        }

        Game game = loaded.game;
        launcher.Mods.Resume(game);

        // Find the selection by its id, in whatever group the game kept it: a star, a planet beside one,
        // a fleet, or a wormhole.
        object? selection = null;
        // ??= keeps the first match. Within a star the order is star, planets, fleets, wormholes,
        // and earlier stars win.
        foreach (Star star in game.Universe.Stars)
        {
            selection ??= star.ObjectId == loaded.selectionId ? star : null;
            selection ??= star.Planets.FirstOrDefault(p => p.ObjectId == loaded.selectionId);
            selection ??= star.Fleets.FirstOrDefault(f => f.ObjectId == loaded.selectionId);
            selection ??= star.Wormholes.FirstOrDefault(w => w.ObjectId == loaded.selectionId);
        }

        return new SavedSession()
        {
            Game = game,
            CurrentStar = Math.Clamp(loaded.star, 0, game.Universe.Stars.Count - 1),
            Selection = selection,
            LastDesignSlot = -1,
            DomesticFilters = [true, true, true, true, true],
            DomesticSortColumn = 1,
            DesignCategory = 0x659B,
        };
    }

    /// <summary>
    /// Path.GetInvalidFileNameChars varies by platform (on Unix it lists little beyond '/'), so the
    /// separators and wildcards are added on every platform.
    /// </summary>
    private static readonly char[] _forbidden = Path.GetInvalidFileNameChars().Concat("/\\:*?\"<>|").ToArray();

    /// <summary>
    /// GetFileName drops any directory part, so the name cannot reach outside the folder.
    /// </summary>
    private string OriginalPathOf(string name) => Path.Combine(folder, Path.GetFileName(name)); // original saves have none

    private string PathOf(string name)
    {
        // A name never holds what no file name can: such characters become underscores instead of the
        // save being rejected.
        string safe = new string(name.Select(c => _forbidden.Contains(c) ? '_' : c).ToArray());
        return Path.Combine(folder, safe + Extension);
    }
}
