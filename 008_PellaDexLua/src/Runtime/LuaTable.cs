namespace PellaDex.Lua.Runtime;

/// <summary>The one data structure: an array part and a hash part, indexed with any value but <see langword="nil"/>.</summary>
public sealed class LuaTable
{
    readonly List<LuaValue> _array = [];
    readonly Dictionary<LuaValue, int> _index = [];                 // key -> slot in _entries
    /// <summary>
    /// Removed entries stay as nil-valued slots so that next can resume from a removed key.
    /// _removed counts them.
    /// </summary>
    readonly List<(LuaValue Key, LuaValue Value)> _entries = [];    // insertion order (minus removed)
    int _removed;

    /// <summary>The metatable, if <c>setmetatable</c> gave this table one.</summary>
    public LuaTable? Metatable { get; set; }

    /// <summary>The border: a count of consecutive non-<see langword="nil"/> integer entries from 1.</summary>
    public long Length
    {
        get
        {
            // Trailing nils are trimmed, so an array part [a, b, nil] gives 2.
            int n = _array.Count;
            while (n > 0 && _array[n - 1].IsNil) n--;
            // With an empty array part, integer keys may still sit in the hash part.
            if (n == _array.Count && n == 0 && _index.Count > 0)
            {
                long k = 0;
                while (!Get(LuaValue.Of(k + 1)).IsNil) k++;
                return k;
            }
            return n;
        }
    }

    public LuaValue Get(LuaValue key)
    {
        var k = key.AsKey();
        if (k.IsInteger && k.AsInteger is >= 1 and var i && i <= _array.Count)
            return _array[(int)(i - 1)];
        return _index.TryGetValue(k, out int slot) ? _entries[slot].Value : LuaValue.Nil;
    }

    public LuaValue Get(string key) => Get(LuaValue.Of(key));
    public LuaValue Get(long key) => Get(LuaValue.Of(key));

    public void Set(LuaValue key, LuaValue value)
    {
        var k = key.AsKey();
        if (k.IsNil) throw new LuaException("table index is nil");
        if (k.IsFloat && double.IsNaN(k.AsFloat)) throw new LuaException("table index is NaN");

        // A key already in the hash part stays there, so it is never stored twice.
        if (k.IsInteger && k.AsInteger is >= 1 and var i && i <= _array.Count + 1 && !_index.ContainsKey(k))
        {
            // Appending to (or overwriting the end of) the array part keeps the common case contiguous.
            int slot = (int)(i - 1);
            // Storing nil inside the array part leaves a hole, because the array part never
            // shrinks.
            if (slot < _array.Count)
                _array[slot] = value;
            else if (!value.IsNil)
            {
                _array.Add(value);
                MoveFollowingIntoArray();
            }
            return;
        }
        if (_index.TryGetValue(k, out int pos))
        {
            _entries[pos] = (k, value);
            if (value.IsNil) _removed++;
            return;
        }
        if (value.IsNil) return;                         // removing an absent key is a no-op
        // Compaction renumbers slots. It runs only when a new key is added, once there are over 16
        // removals and they make up more than half the entries.
        if (_removed > 16 && _removed > _entries.Count / 2) Compact();
        _index[k] = _entries.Count;
        _entries.Add((k, value));
    }

    public void Set(string key, LuaValue value) => Set(LuaValue.Of(key), value);
    public void Set(long key, LuaValue value) => Set(LuaValue.Of(key), value);

    /// <summary><c>next(t, k)</c>: the first entry after <paramref name="key"/>, or <c>nil</c> to start.</summary>
    public (LuaValue Key, LuaValue Value) Next(LuaValue key)
    {
        int at = 0;
        var k = key.AsKey();
        if (!k.IsNil)
        {
            // Resumes after the key: array key i continues at index i, and hash slot s at Count +
            // s + 1.
            if (k.IsInteger && k.AsInteger is >= 1 and var i && i <= _array.Count) at = (int)i;
            else if (_index.TryGetValue(k, out int slot)) at = _array.Count + slot + 1;
            else throw new LuaException("invalid key to 'next'");
        }
        while (at < _array.Count)
        {
            if (!_array[at].IsNil) return (LuaValue.Of(at + 1L), _array[at]);
            at++;
        }
        for (int i = at - _array.Count; i < _entries.Count; i++)
            if (!_entries[i].Value.IsNil) return _entries[i];
        return (LuaValue.Nil, LuaValue.Nil);
    }

    /// <summary>The raw array part, for the libraries.</summary>
    internal List<LuaValue> Array => _array;

    /// <summary>Pulls a hash-part run <c>..3, 4, 5..</c> that a new array element just made contiguous.</summary>
    void MoveFollowingIntoArray()
    {
        // Moves keys Count+1, Count+2 and onward out of the hash part. A key holding nil ends the
        // run.
        while (_index.Count > 0 && _index.TryGetValue(LuaValue.Of(_array.Count + 1L), out int slot))
        {
            var value = _entries[slot].Value;
            _index.Remove(_entries[slot].Key);
            _entries[slot] = (LuaValue.Nil, LuaValue.Nil);
            _removed++;
            if (value.IsNil) break;
            _array.Add(value);
        }
    }

    void Compact()
    {
        // Live entries keep their insertion order.
        var live = _entries.Where(e => !e.Value.IsNil).ToList();
        _entries.Clear();
        _index.Clear();
        foreach (var (key, value) in live)
        {
            _index[key] = _entries.Count;
            _entries.Add((key, value));
        }
        _removed = 0;
    }
}
