using System.IO;

namespace PellaDex.Data.Compression;

// The range decoder side of LZMA: every symbol the compressed data holds is
// read back as a chain of bits, each one taken from its own slowly adapting
// probability. The probability tables are indexed by state, by the low bits
// of the output position and by the bits of the byte being coded.

internal sealed class RangeDecoder
{
    // Constants of LZMA's range coder.
    private const int ProbBits = 11;
    /// <summary>
    /// Each update moves a probability a 32nd of the way toward the bit just seen.
    /// </summary>
    private const int MoveBits = 5;
    private const uint TopValue = 1u << 24;

    // An equal chance for a bit that has never been seen before.
    public const ushort Even = 1 << (ProbBits - 1);

    private Stream _input = Stream.Null;
    private uint _range;
    private uint _code;

    // The decoder must be started before a byte of output has been taken.
    public void Start(Stream input)
    {
        _input = input;
        // The range starts at the full 32 bits; the code is then filled from the bytes that follow
        // the padding.
        _range = uint.MaxValue;
        _code = 0;
        // The first byte of a stream is pure padding.
        if (Next() != 0)
            throw new InvalidDataException(Strings.LzmaCorrupt);
        // These four bytes make up the code, most significant first.
        for (int i = 0; i < 4; i++)
            _code = (_code << 8) | Next();
        // A code as large as the whole range cannot come from a sound stream.
        if (_code == _range)
            throw new InvalidDataException(Strings.LzmaCorrupt);
    }

    // One adaptively coded bit, and the probability's memory of it.
    public int Bit(ref ushort prob)
    {
        // A probability is out of 2048 (11 bits), so 1024 splits the range in half; a 0 keeps the
        // lower part.
        uint bound = (_range >> ProbBits) * prob;
        int bit;
        if (_code < bound)
        {
            _range = bound;
            // Subtraction binds before the shift here. For example, 1024 becomes 1024 + (2048 -
            // 1024) / 32 = 1056 after a 0, and 1024 - 32 = 992 after a 1.
            prob += (ushort)((1 << ProbBits) - prob >> MoveBits);
            bit = 0;
        }
        else
        {
            _range -= bound;
            _code -= bound;
            prob -= (ushort)(prob >> MoveBits);
            bit = 1;
        }
        Normalize();
        return bit;
    }

    // Bits with no probability of their own, as Direct inputs are: distances
    // far from the ones worth remembering, read at an even chance each.
    public uint Direct(int count)
    {
        uint value = 0;
        for (int i = 0; i < count; i++)
        {
            // Each direct bit halves the range, and a 1 takes the upper half.
            _range >>= 1;
            uint bit = _code >= _range ? 1u : 0u;
            // The mask is all ones when the bit is 1 and zero otherwise, so the lower half is
            // taken away without a branch.
            _code -= _range & (0u - bit);
            value = (value << 1) | bit;
            Normalize();
        }
        return value;
    }

    // A symbol coded most significant bit first through one probability per
    // node of an implicit binary tree.
    public uint Tree(ushort[] probs, int offset, int bits)
    {
        // Because the node starts at 1, it ends in [2^bits, 2^(bits+1)), and subtracting 2^bits
        // leaves the value. For bits 6, node 64..127 gives 0..63. Entry 0 of each table is never
        // used.
        uint node = 1;
        for (int i = 0; i < bits; i++)
            node = (node << 1) | (uint)Bit(ref probs[offset + node]);
        return node - (1u << bits);
    }

    // The same tree with its significance reversed, so that a handful of
    // contexts can name any value of a given width.
    public uint ReverseTree(ushort[] probs, int offset, int bits)
    {
        uint node = 1, symbol = 0;
        for (int i = 0; i < bits; i++)
        {
            // Bit i of the result is the i-th bit read, so the lowest bit comes first, while the
            // node walks the tree as in Tree.
            uint bit = (uint)Bit(ref probs[offset + (int)node]);
            node = (node << 1) | bit;
            symbol |= bit << i;
        }
        return symbol;
    }

    // The coder keeps at least 24 bits of its range.
    private void Normalize()
    {
        if (_range < TopValue)
        {
            _range <<= 8;
            _code = (_code << 8) | Next();
        }
    }

    private uint Next()
    {
        int b = _input.ReadByte();
        if (b < 0)
            throw new InvalidDataException(Strings.LzmaTruncated);
        return (uint)b;
    }
}

// The one window of output kept behind the decoder: a distance only names a
// byte that was already written, so those bytes are what the format calls
// what was decoded "so far". The window never knows its final size without
// looking at the bytes a second time, so it grows towards a limit instead of
// being asked for it up front: what the stream was packed with is the limit,
// but the stream's own header already promises the final size and that is
// what stops a damaged one from asking to be given more.
internal sealed class OutWindow
{
    public long Total { get; private set; }
    public bool IsEmpty => Total == 0;

    private readonly int _limit;
    private byte[] _buffer;

    // The ring keeps only what a distance can still reach: once it has filled,
    // writing continues at the start again, where what is overwritten is
    // exactly the byte a match dictionary of this width is done with.
    private int _pos;
    private bool _full;

    public OutWindow(long dictionarySize, long? expected = null)
    {
        // The window is at least 4 KiB but no larger than the promised output (at least one byte)
        // or the largest array. For example, an 8 MiB dictionary with 10000 bytes expected gives a
        // limit of 10000.
        long size = Math.Max(dictionarySize, 4096);
        if (expected is { } known)
            size = Math.Min(size, Math.Max(known, 1));
        _limit = (int)Math.Min(size, Array.MaxLength);
        // The buffer starts at no more than 64 KiB and doubles toward the limit, so small streams
        // allocate little.
        _buffer = new byte[Math.Min(_limit, 64 * 1024)];
    }

    public void Reset()
    {
        // Resetting rewinds the output and keeps the buffer already grown.
        _pos = 0;
        _full = false;
        Total = 0;
    }

    public void Put(byte b)
    {
        // Until the limit is reached, the bytes lie in order from index 0, so growing keeps every
        // distance valid. Writing wraps only at the limit.
        if (_pos == _buffer.Length)
        {
            if (_buffer.Length < _limit)
                Array.Resize(ref _buffer, (int)Math.Min((long)_buffer.Length * 2, _limit));
            else
            {
                _pos = 0;
                _full = true;
            }
        }
        _buffer[_pos++] = b;
        Total++;
    }

    // Is a match that goes back this far pointing at bytes that exist?
    public bool Holds(uint distance)
    {
        // Before the ring wraps only _pos bytes exist; after it wraps, the whole buffer can be
        // reached.
        return distance >= 1 && distance <= Total
            && distance <= (_full ? _buffer.Length : _pos);
    }

    // The byte a distance names, distance 1 being the last one written.
    public byte Back(uint distance)
    {
        // Distance 1 is index _pos - 1, and a negative index wraps to the end of the ring.
        long i = _pos - distance;
        if (i < 0)
            i += _buffer.Length;
        return _buffer[i];
    }
}

// A match length: a choice of three ranges, the two short ones coded
// under the position state, the long one shared.
internal sealed class LengthDecoder
{
    private const int PosStatesMax = 1 << 4;
    private const int LowBits = 3, MidBits = 3, HighBits = 8;

    private ushort _choice;
    private ushort _choice2;
    private readonly ushort[] _low = new ushort[PosStatesMax << LowBits];
    private readonly ushort[] _mid = new ushort[PosStatesMax << MidBits];
    private readonly ushort[] _high = new ushort[1 << HighBits];

    public void Reset()
    {
        _choice = _choice2 = RangeDecoder.Even;
        Array.Fill(_low, RangeDecoder.Even);
        Array.Fill(_mid, RangeDecoder.Even);
        Array.Fill(_high, RangeDecoder.Even);
    }

    // 0..7 from the low table, 8..15 from the middle one, 16..271 from the high one.
    public uint Decode(RangeDecoder range, int posState)
    {
        if (range.Bit(ref _choice) == 0)
            return range.Tree(_low, posState << LowBits, LowBits);
        if (range.Bit(ref _choice2) == 0)
            return (1 << LowBits) + range.Tree(_mid, posState << MidBits, MidBits);
        return (1 << LowBits) + (1 << MidBits) + range.Tree(_high, 0, HighBits);
    }
}

// One stream of LZMA decoding: it keeps its probabilities and writes only
// into the window it was handed.
internal sealed class LzmaDecoder
{
    // The model's shape: twelve states, sixteen position states, four length
    // states and the slots distances are made of. The state is what the last
    // coded units were, which is all the probabilities below are allowed to
    // remember.
    private const int States = 12;
    private const int PosStatesMax = 1 << 4;
    private const int LenStates = 4;
    private const int PosSlotBits = 6;
    private const int EndPosModelIndex = 14; // Distances this long and longer
    private const int FullDistances = 1 << (EndPosModelIndex / 2); // carry bits directly.
    private const int AlignBits = 4; // The low bits of a long distance, coded with context.
    private const int MatchMinLength = 2;

    public RangeDecoder Range { get; } = new();
    public bool Ended { get; private set; }
    public bool Pending => _pending > 0;

    private readonly OutWindow _window;

    // The probability model: the literal contexts and everything a unit is
    // made of, kept across the many pieces the output is decoded in.
    private int _lc; // How many bits of the previous byte a literal gets
    private int _lp; // How many low bits of the output position do
    private int _pb; // How many low bits of the output position the other probabilities get
    private int _state;
    private uint _rep0;
    private uint _rep1;
    private uint _rep2;
    private uint _rep3;

    // What is left of a match, so that output can run out in the middle of one.
    private int _pending;

    private readonly LengthDecoder _lengths = new();
    private readonly LengthDecoder _repLengths = new();

    private readonly ushort[] _isMatch = new ushort[States * PosStatesMax];
    private readonly ushort[] _isRep = new ushort[States];
    private readonly ushort[] _isRepG0 = new ushort[States];
    private readonly ushort[] _isRepG1 = new ushort[States];
    private readonly ushort[] _isRepG2 = new ushort[States];
    private readonly ushort[] _isRep0Long = new ushort[States * PosStatesMax];
    private readonly ushort[] _posSlots = new ushort[LenStates * (1 << PosSlotBits)];
    private readonly ushort[] _posSpecial = new ushort[FullDistances - EndPosModelIndex];
    private readonly ushort[] _align = new ushort[1 << AlignBits];

    // One byte's worth of probabilities for each combination of its context.
    private ushort[] _literals = [];

    public LzmaDecoder(OutWindow window) => _window = window;

    // The packed properties byte holds lc, lp and pb, so 225 and above name
    // no valid model.
    public void SetProperties(int packed)
    {
        // 9 * 5 * 5 = 225 combinations: lc 0..8, lp 0..4, pb 0..4.
        if (packed >= 9 * 5 * 5)
            throw new InvalidDataException(Strings.LzmaCorrupt);
        _lc = packed % 9;
        _lp = (packed / 9) % 5;
        // For example, 93 gives lc 3, lp 0 and pb 2.
        _pb = packed / 45;
        // Each of the 2^(lc+lp) literal contexts holds 0x300 probabilities, so 93 gives 8 contexts
        // and 6144 entries.
        _literals = new ushort[0x300 << (_lc + _lp)];
    }

    // A fresh model without touching the output window, which has to keep its
    // own state between sections.
    public void ResetState()
    {
        Array.Fill(_isMatch, (ushort)RangeDecoder.Even);
        Array.Fill(_isRep, (ushort)RangeDecoder.Even);
        Array.Fill(_isRepG0, (ushort)RangeDecoder.Even);
        Array.Fill(_isRepG1, (ushort)RangeDecoder.Even);
        Array.Fill(_isRepG2, (ushort)RangeDecoder.Even);
        Array.Fill(_isRep0Long, (ushort)RangeDecoder.Even);
        Array.Fill(_posSlots, (ushort)RangeDecoder.Even);
        Array.Fill(_posSpecial, (ushort)RangeDecoder.Even);
        Array.Fill(_align, (ushort)RangeDecoder.Even);
        Array.Fill(_literals, (ushort)RangeDecoder.Even);
        _lengths.Reset();
        _repLengths.Reset();
        _state = 0;
        _rep0 = _rep1 = _rep2 = _rep3 = 0;
        _pending = 0;
        Ended = false;
    }

    // Fills as much of the span as the bytes coded so far allow. A unit is
    // coded whole, so output may run out between bytes only while one is
    // already decoded and being written: that is what Pending means, and it
    // is how a chunk too small for a unit is handled without taking a single
    // byte from the wrong one.
    public int Decode(Span<byte> output)
    {
        int filled = 0;
        while (filled < output.Length)
        {
            if (_pending > 0)
            {
                // The bytes of a match, one at a time.
                byte b = _window.Back(_rep0 + 1);
                _window.Put(b);
                output[filled++] = b;
                _pending--;
            }
            else
            {
                // After the end marker nothing more is produced, and the shorter count is
                // returned.
                if (Ended)
                    break;
                if (Step() is { } b)
                    output[filled++] = b;
            }
        }
        return filled;
    }

    // One unit worth of output: a byte, a match or a repeat of one while
    // there are matches to repeat yet. Returns the byte a literal wrote, or
    // null when the unit wrote more than one.
    private byte? Step()
    {
        // For example, pb 2 takes the low two bits of the output position, giving posState 0..3.
        int posState = (int)(_window.Total & ((1 << _pb) - 1));
        uint length;
        if (Range.Bit(ref _isMatch[_state * PosStatesMax + posState]) == 0)
        {
            byte b = Literal();
            _window.Put(b);
            // After a literal the state steps back toward 0: 0..3 become 0, 4..9 drop by 3, and 10
            // and 11 drop by 6.
            _state = _state < 4 ? 0 : _state < 10 ? _state - 3 : _state - 6;
            return b;
        }
        if (Range.Bit(ref _isRep[_state]) == 1)
        {
            // A repeat: before any matches there is nothing to repeat.
            if (_window.IsEmpty)
                throw new InvalidDataException(Strings.LzmaCorrupt);
            if (Range.Bit(ref _isRepG0[_state]) == 0)
            {
                // The same distance as last time.
                if (Range.Bit(ref _isRep0Long[_state * PosStatesMax + posState]) == 0)
                {
                    // This is a single byte at distance rep0, and it never sets _pending.
                    _state = _state < 7 ? 9 : 11;
                    byte b = _window.Back(_rep0 + 1);
                    _window.Put(b);
                    return b;
                }
            }
            else
            {
                // One of the three older ones, moved to the front.
                uint rep;
                if (Range.Bit(ref _isRepG1[_state]) == 0)
                    rep = _rep1;
                else
                {
                    if (Range.Bit(ref _isRepG2[_state]) == 0)
                        rep = _rep2;
                    else
                    {
                        rep = _rep3;
                        _rep3 = _rep2;
                    }
                    _rep2 = _rep1;
                }
                _rep1 = _rep0;
                _rep0 = rep;
            }
            length = _repLengths.Decode(Range, posState);
            _state = _state < 7 ? 8 : 11;
        }
        else
        {
            // A new distance, which is remembered for the next repeat
            _rep3 = _rep2;
            _rep2 = _rep1;
            _rep1 = _rep0;
            length = _lengths.Decode(Range, posState);
            _state = _state < 7 ? 7 : 10;
            _rep0 = Distance(length);
            // A distance of all ones is the end marker, not a match.
            if (_rep0 == uint.MaxValue)
            {
                Ended = true;
                return null;
            }
            // A new distance must reach a byte that is already in the window.
            if (!_window.Holds(_rep0 + 1))
                throw new InvalidDataException(Strings.LzmaCorrupt);
        }
        // Decoded lengths count from 0 for the shortest match, which is two bytes.
        _pending = (int)length + MatchMinLength;
        return null;
    }

    // One byte coded against its context, matched against the previous one.
    private byte Literal()
    {
        // At the very start there is no previous byte, so it counts as 0.
        int previous = _window.IsEmpty ? 0 : _window.Back(1);
        // The context index is the low lp bits of the position, followed by the top lc bits of the
        // previous byte. With lc 3, lp 0 and a previous byte of 0xA5, the index is 5.
        int index = ((int)(_window.Total & ((1 << _lp) - 1)) << _lc)
            + (previous >> (8 - _lc));

        // While the last unit was a match, the byte `rep0` bytes back is still
        // in the window: the byte after it may be predicted from it, and the
        // bits it agrees with cost almost nothing to write down.
        int probBase = 0x300 * index;
        uint symbol = 1;
        if (_state >= 7)
        {
            uint matchByte = _window.Back(_rep0 + 1);
            while (symbol < 0x100)
            {
                uint matchBit = (matchByte >> 7) & 1;
                matchByte <<= 1;
                uint bit = (uint)Range.Bit(
                    ref _literals[probBase + (((1 + (int)matchBit) << 8) + (int)symbol)]);
                symbol = (symbol << 1) | bit;
                // After the first disagreement the prediction says nothing about the lower bits.
                if (matchBit != bit)
                    break;
            }
        }
        // Without a prediction, or once it failed, the rest is coded as an ordinary one.
        while (symbol < 0x100)
            symbol = (symbol << 1) | (uint)Range.Bit(ref _literals[probBase + (int)symbol]);
        return (byte)symbol;
    }

    // A distance, its slot chosen under the match length, capped at the last
    // length state.
    private uint Distance(uint length)
    {
        // Decoded lengths 0, 1 and 2 (matches of two to four bytes) each get their own slot table,
        // and longer matches share the last one.
        int slot = (int)Math.Min(length, LenStates - 1);
        uint encoded = Range.Tree(_posSlots, slot << PosSlotBits, PosSlotBits);
        if (encoded < 4)
            return encoded;
        // Slots 0..3 are the distances themselves. From slot 4 on, the slot gives the top two bits
        // and the rest follow; slot 6, for example, gives 8..11.
        int directBits = ((int)encoded >> 1) - 1;
        uint distance = (2 | (encoded & 1)) << directBits;
        if (encoded < EndPosModelIndex)
            return distance + Range.ReverseTree(_posSpecial, (int)(distance - encoded) - 1, directBits);
        // From slot 14 on, the middle bits are direct and only the low four use _align. Slot 14
        // gives 128, plus two direct bits times 16, plus the aligned bits.
        distance += Range.Direct(directBits - AlignBits) << AlignBits;
        return distance + Range.ReverseTree(_align, 0, AlignBits);
    }
}
