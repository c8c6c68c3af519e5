using PellaDex.Sim;

namespace PellaDex.Modding;

/// <summary>
/// The random numbers a mod asks for. Each draw comes from the game — seeded from its seed and that
/// mod's identity, and advanced with every draw — so two actions taken by the same mod in the same
/// position agree, and a reload changes nothing. The generator's state is the mod's own published
/// state under the reserved <c>random</c> key: restoring the save restores it with everything else.
/// </summary>
public sealed class ModRandom
{
    readonly ModStore _store;
    readonly ulong _seed;

    /// <summary>
    /// This lives under the mod's own store prefix, so a mod that sets "random" itself moves its
    /// own stream.
    /// </summary>
    const string Key = "random";

    public ModRandom(Game game, string modId)
    {
        _store = new ModStore(game, modId);
        unchecked
        {
            // These are the FNV-1a 64-bit offset basis and prime, folded over the UTF-16 chars of
            // the id.
            ulong identity = 14695981039346656037ul;
            foreach (char c in modId)
                identity = (identity ^ c) * 1099511628211ul;
            // `^` binds tighter than `|`, so the final `| 1` makes the seed odd and never zero;
            // xorshift stays at zero forever from a zero state.
            _seed = identity ^ (game.Setup.Seed * 0x9E3779B97F4A7C15ul) | 1;
        }
    }

    /// <summary>
    /// A max of 0, 1 or less returns 0 without drawing, so the state does not advance.
    /// </summary>
    public int Next(int max) => max <= 1 ? 0 : (int)(Draw() % (ulong)max);

    /// <summary>
    /// The max is exclusive: Next(3, 7) yields 3 to 6, and max &lt;= min yields min.
    /// </summary>
    public int Next(int min, int max) => min + Next(max - min);

    /// <summary>
    /// The top 53 bits times 2^-53 give a value in [0, 1).
    /// </summary>
    public double NextDouble() => (Draw() >> 11) * (1.0 / (1ul << 53));

    /// <summary>
    /// Chance(0) is never true, and Chance(1) is always true.
    /// </summary>
    public bool Chance(double chance) => NextDouble() < chance;

    /// <summary>One step of xorshift64* on the saved state: deterministic, no framework randomness,
    /// and a state that is a single published value.</summary>
    ulong Draw()
    {
        // An absent or unparseable saved state restarts the stream from the seed.
        // NumberStyles.None rejects signs and whitespace.
        ulong state = _store.Get(Key) is { } saved && ulong.TryParse(saved, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out ulong value) ? value : _seed;
        state ^= state >> 12;
        state ^= state << 25;
        state ^= state >> 27;
        _store.Set(Key, state.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Only the unmultiplied state is stored; the multiplier scrambles the output alone.
        return state * 2685821657736338717ul;
    }
}

/// <summary>
/// A mod's own memory, which lives in the game's published state so a save carries it and a reload
/// restores it. Keys are the mod's, stored under its id.
/// </summary>
public sealed class ModStore
{
    readonly Game _game;
    readonly string _prefix;

    public ModStore(Game game, string modId)
    {
        _game = game;
        _prefix = modId + ".";
    }
    public IReadOnlyList<string> Keys => [.. _game.ModState.Keys
        .Where(k => k.StartsWith(_prefix, StringComparison.Ordinal))
        .Select(k => k[_prefix.Length..])
        .Order(StringComparer.Ordinal)];

    public string? Get(string key) => _game.ModState.TryGetValue(_prefix + key, out string? value) ? value : null;

    public void Set(string key, string? value)
    {
        // Setting null removes the key, the same as Remove.
        if (value is null)
            _game.ModState.Remove(_prefix + key);
        else
            _game.ModState[_prefix + key] = value;
    }

    public void Remove(string key) => _game.ModState.Remove(_prefix + key);

    public long GetLong(string key, long fallback = 0) =>
        long.TryParse(Get(key), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out long value) ? value : fallback;

    public void SetLong(string key, long value) =>
        Set(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public int GetInt(string key, int fallback = 0) =>
        int.TryParse(Get(key), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out int value) ? value : fallback;

    public void SetInt(string key, int value) =>
        Set(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public double GetDouble(string key, double fallback = 0) =>
        double.TryParse(Get(key), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double value) ? value : fallback;

    /// <summary>
    /// "R" formats the value so that GetDouble reads back the same double.
    /// </summary>
    public void SetDouble(string key, double value) =>
        Set(key, value.ToString("R", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Only exact lowercase "true" and "false" are recognised; "True" returns the fallback.
    /// </summary>
    public bool GetBool(string key, bool fallback = false) => Get(key) switch
    {
        "true" => true,
        "false" => false,
        _ => fallback
    };

    public void SetBool(string key, bool value) => Set(key, value ? "true" : "false");
}
