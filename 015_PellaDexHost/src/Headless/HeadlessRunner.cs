/*
 * Records and checks deterministic headless games. Record plays a new game for a set number of
 * ticks and saves its settings, the commands and one state hash per tick. Verify loads such a
 * replay, plays it again for as many ticks as it has hashes, and reports the first tick whose hash
 * differs. Both go through Play, which loads tables with the mods applied, builds the game,
 * applies each tick's commands before stepping, and hashes after every step. FromRecording turns a
 * live recording into a Replay, and Replay.Save and Load hold it as TOML-like text.
 */
using System.Globalization;
using System.Text;
using PellaDex.Ai;
using PellaDex.Data.Tables;
using PellaDex.Data.Toml;
using PellaDex.Modding;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Sim.Saving;
using PellaDex.Sim.Setup;

namespace PellaDex.Host.Headless;

/// <summary>
/// Console-only play for determinism work: no SDL, no audio. The
/// replay is the new-game setup plus one state hash per step, so <c>verify</c>
/// re-runs the game and compares, stopping at the first difference.
/// </summary>
internal static class HeadlessRunner
{
    public static int Record(string dataFolder, Replay settings, int ticks, string replayPath, TextWriter log, ModHost? mods = null)
    {
        var hashes = Play(dataFolder, settings, ticks, mods, log);
        (settings with { Hashes = hashes }).Save(replayPath);
        // With zero ticks there is no hash, so 0 is printed in its place.
        log.WriteLine($"Played {ticks} ticks, last state hash {(hashes.Count > 0 ? hashes[^1] : 0UL):x16}, replay written to {replayPath}");
        return 0;
    }

    public static int Verify(string dataFolder, string replayPath, TextWriter log, ModHost? mods = null)
    {
        var replay = Replay.Load(replayPath);
        // Only as many ticks are played as the replay stores hashes, so both lists have the same
        // length and the indexing below stays in range.
        var hashes = Play(dataFolder, replay, replay.Hashes.Count, mods, log);
        for (var i = 0; i < hashes.Count; i++)
        {
            if (hashes[i] == replay.Hashes[i])
            {
                continue;
            }

            // Hash i is taken after the (i+1)th step, so the tick is reported counting from one.
            // Exit code 1 marks a mismatch.
            log.WriteLine($"Replay differs at tick {i + 1}: expected {replay.Hashes[i]:x16}, got {hashes[i]:x16}");
            return 1;
        }

        log.WriteLine($"Replay matches for all {hashes.Count} ticks");
        return 0;
    }

    private static List<ulong> Play(string dataFolder, Replay settings, int ticks, ModHost? mods, TextWriter log)
    {
        // A missing ModHost becomes ModHost.None, so Tables and the game hook always receive a
        // host.
        mods ??= ModHost.None;
        // The mods change the tables and see the new game, as GameLauncher has them.
        return Play(Tables(dataFolder, mods, log), settings, ticks, mods);
    }

    /// <summary>
    /// The tables as the window and --dedicated load them, through GameLauncher: the mods' data
    /// roots and content packs over the imported data, then the mods' changes. The content's
    /// errors are logged.
    /// </summary>
    internal static GameTables Tables(string dataFolder, ModHost mods, TextWriter log)
    {
        var launcher = new GameLauncher(mods.Data(dataFolder), mods);
        var tables = launcher.Tables;
        foreach (var error in launcher.ContentErrors)
        {
            log.WriteLine(error);
        }

        return tables;
    }

    /// <summary>
    /// One replay run against already-loaded tables.
    /// </summary>
    internal static List<ulong> Play(GameTables tables, Replay settings, int ticks, ModHost? mods = null)
    {
        // The stored species index wraps around the species count, e.g. index 7 with 5 species
        // picks species 2.
        var humans = settings.Humans
            .Select(h => new HumanPlayerSetup(h.Name, h.Flag, h.Color, tables.Species[h.Species % tables.Species.Count]))
            .ToList();
        var game = NewGame.Create(
            new GameSetup(settings.Seed, settings.Stars, settings.Players, settings.Difficulty, humans),
            tables,
            new ComputerPlayer());
        // Mods see the new game before its first step, as in a normal launch.
        mods?.NewGame(game);

        // A lookup yields an empty sequence for ticks without commands. A command whose tick lies
        // outside 0 to ticks-1 is never applied.
        var byTick = settings.Commands.ToLookup(c => c.Tick, c => c.Bytes);
        var hashes = new List<ulong>(ticks);
        for (var i = 0; i < ticks; i++)
        {
            // Commands for tick i go in before step i, so hash i already reflects them.
            foreach (var bytes in byTick[i])
            {
                using var stream = new MemoryStream(bytes);
                // Decoded data that is not a Command is skipped without a message.
                if (SaveFile.Read(stream, tables) is Command command)
                {
                    game.Apply(command);
                }
            }

            game.Step();
            hashes.Add(game.Hash());
        }

        return hashes;
    }

    internal static Replay FromRecording(GameSetup setup, GameTables tables, GameRecording recording)
    {
        return new Replay(setup.Seed, setup.StarCount, setup.TotalPlayers, setup.Difficulty, recording.Hashes.ToArray())
        {
            Humans = setup.Humans
                .Select(h => new ReplayHuman(h.Name, h.Flag, h.FleetColor, Index(tables, h.Species)))
                .ToList(),
            Commands = recording.Commands.Select(c => (c.Tick, Bytes(c.Command, tables))).ToList(),
        };
    }

    /// <summary>
    /// Species are matched by name, and a species not found falls back to index 0.
    /// </summary>
    private static int Index(GameTables tables, Species species)
    {
        for (var i = 0; i < tables.Species.Count; i++)
        {
            if (tables.Species[i].Name == species.Name)
            {
                return i;
            }
        }

        return 0;
    }

    private static byte[] Bytes(Command command, GameTables tables)
    {
        using var stream = new MemoryStream();
        SaveFile.Write(stream, command, tables, null);
        return stream.ToArray();
    }
}

/// <summary>
/// A parsed replay: the seed and new-game settings, a state hash per step,
/// and the commands played before each step.
/// </summary>
internal sealed record Replay(
    uint Seed,
    int Stars,
    int Players,
    int Difficulty,
    IReadOnlyList<ulong> Hashes)
{
    /// <summary>
    /// Both lists default to empty, so a replay with no humans or commands saves and plays.
    /// </summary>
    public IReadOnlyList<ReplayHuman> Humans { get; init; } = [];

    public IReadOnlyList<(long Tick, byte[] Bytes)> Commands { get; init; } = [];

    public void Save(string path)
    {
        var text = new StringBuilder("# PellaDex replay: new game settings, humans, commands and the state hash after each step.\n");
        // Invariant culture keeps locale-specific separators out of the numbers.
        text.Append(CultureInfo.InvariantCulture, $"seed = {Seed}\nstars = {Stars}\nplayers = {Players}\ndifficulty = {Difficulty}\n");
        foreach (var human in Humans)
        {
            text.Append(CultureInfo.InvariantCulture, $"\n[[human]]\nname = \"{Escape(human.Name)}\"\nflag = {human.Flag}\ncolor = {human.Color}\nspecies = {human.Species}\n");
        }

        // Everything before the hashes list is plain TOML. Load relies on this order, because it
        // hands TomlReader only the lines above the first one starting with "hashes".
        text.Append("\n# Lists span lines; our TOML reader reads them line by line.\nhashes = [\n");
        foreach (var hash in Hashes)
        {
            // Each hash is written as 16 quoted hex digits, one per line.
            text.Append(CultureInfo.InvariantCulture, $"  \"{hash:x16}\",\n");
        }

        text.Append("]\ncommands = [\n");
        foreach (var (tick, bytes) in Commands)
        {
            // Each command is written as "tick:base64", e.g. tick 12 with bytes 1, 2, 3 gives
            // "12:AQID".
            text.Append(CultureInfo.InvariantCulture, $"  \"{tick}:{Convert.ToBase64String(bytes)}\",\n");
        }

        text.Append("]\n");
        File.WriteAllText(path, text.ToString());
    }

    public static Replay Load(string path)
    {
        var lines = File.ReadAllLines(path);
        var table = TomlReader.Parse(string.Join('\n', lines.TakeWhile(l => !l.StartsWith("hashes", StringComparison.Ordinal))));
        var hashes = List(lines, "hashes").Select(l => ulong.Parse(l, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToList();
        var commands = List(lines, "commands")
            .Select(l => { var i = l.IndexOf(':'); return (long.Parse(l[..i], CultureInfo.InvariantCulture), Convert.FromBase64String(l[(i + 1)..])); })
            .ToList();
        var humans = TomlReader.Tables(table, "human")
            .Select(h => new ReplayHuman(
                TomlReader.String(h, "name"),
                TomlReader.Int(h, "flag"),
                TomlReader.Int(h, h.ContainsKey("color") ? "color" : "colour"),
                TomlReader.Int(h, "species")))
            .ToList();
        // The seed is unboxed as a long and then cast with checked, so a negative or too large
        // seed throws OverflowException instead of wrapping.
        return new Replay(checked((uint)(long)table["seed"]), TomlReader.Int(table, "stars"), TomlReader.Int(table, "players"), TomlReader.Int(table, "difficulty"), hashes)
        {
            Humans = humans,
            Commands = commands,
        };
    }

    private static IEnumerable<string> List(string[] lines, string key)
    {
        // Finds the line starting with the key and " = [", then takes lines up to one that is just
        // "]". It strips spaces, the trailing comma and the quotes, and drops blank lines. A
        // missing key gives an empty list.
        return lines
            .SkipWhile(l => !l.StartsWith(key + " = [", StringComparison.Ordinal))
            .Skip(1)
            .TakeWhile(l => l.Trim() != "]")
            .Select(l => l.Trim().TrimEnd(',').Trim('"'))
            .Where(l => l.Length > 0);
    }

    private static string Escape(string text)
    {
        // Backslashes are doubled first, so the backslashes added before quotes are not doubled
        // again.
        return text.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);
    }
}

/// <summary>One human player in a replay's setup.</summary>
internal sealed record ReplayHuman(string Name, int Flag, int Color, int Species);
