namespace PellaDex.Net.Lobby;

/// <summary>
/// The mod packages the lobby holds for its rooms, the uploads still arriving, and the members
/// waiting for each. Past the byte budget the least recently used packages are dropped, but the
/// last one always stays.
/// </summary>
internal sealed class ModCache
{
    /// <summary>
    /// _clock is a logical counter. Each Get and Store bumps it, and the smallest value marks the
    /// least recently used package.
    /// </summary>
    private long _budget, _clock;
    private readonly Dictionary<string, (byte[] Package, long Used)> _done;
    private readonly Dictionary<string, (MemoryStream Collected, long Total, int From)> _coming;
    private readonly Dictionary<string, List<LobbyMember>> _waiting;

    public ModCache(long budget)
    {
        _budget = budget;
        _done = new Dictionary<string, (byte[], long)>(StringComparer.Ordinal);
        _coming = new Dictionary<string, (MemoryStream, long, int)>(StringComparer.Ordinal);
        _waiting = new Dictionary<string, List<LobbyMember>>(StringComparer.Ordinal);
    }

    public byte[]? Get(string key)
    {
        if (!_done.TryGetValue(key, out var entry)) return null;

        _done[key] = (entry.Package, ++_clock);
        return entry.Package;
    }

    public bool Coming(string key) => _coming.ContainsKey(key);

    public void Wait(string key, LobbyMember member)
    {
        if (!_waiting.TryGetValue(key, out var who)) _waiting[key] = who = [];
        if (!who.Contains(member)) who.Add(member);
    }

    /// <summary>Claims the key's next package for <paramref name="from"/> — its host, asked.</summary>
    public void Expect(string key, int from) => _coming[key] = (new MemoryStream(), -1, from);

    /// <summary>
    /// Files one received chunk. A chunk that was not asked of its sender, that is over the cap,
    /// that changes the package's size or that arrives out of order is ignored. Once the last
    /// chunk is in, the whole package and the members waiting for it are returned.
    /// </summary>
    public (byte[] Package, List<LobbyMember> Waiting)? Add(string key, int from,
        long total, long offset, byte[] data, long maxPackage)
    {
        // Chunks must arrive strictly in order: each one's offset has to equal the bytes collected
        // so far. The total is -1 until the first chunk fixes it.
        if (!_coming.TryGetValue(key, out var entry) || entry.From != from
            // A package over the cap is no answer; one that changes its own size halfway
            // through no longer is one either.
            || total > maxPackage
            || entry.Total >= 0 && entry.Total != total
            || offset + data.Length > total
            || offset != entry.Collected.Length) return null;

        entry.Collected.Write(data);
        _coming[key] = (entry.Collected, total, from);
        if (entry.Collected.Length < total) return null;

        // The package stops counting as coming before it is stored. A later request then finds it
        // in _done.
        _coming.Remove(key);
        var package = entry.Collected.ToArray();
        Store(key, package);
        var waiting = _waiting.Remove(key, out var who) ? who : [];
        return (package, waiting);
    }

    /// <summary>Drops everything that came from a member who left (its answer will never come).</summary>
    public void Forget(LobbyMember member)
    {
        // The ToList copy allows removal while scanning. Finished packages stay cached.
        foreach (string key in _coming.Where(c => c.Value.From == member.Id).Select(c => c.Key).ToList())
            _coming.Remove(key);

        foreach (var who in _waiting.Values) who.Remove(member);
    }

    private void Store(string key, byte[] package)
    {
        _done[key] = (package, ++_clock);
        // The newest package has the highest clock, so it is evicted last and is never dropped
        // while others remain.
        while (_done.Values.Sum(v => (long)v.Package.Length) > _budget && _done.Count > 1)
            _done.Remove(_done.MinBy(e => e.Value.Used).Key);
    }
}
