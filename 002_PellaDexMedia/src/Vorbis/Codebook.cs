namespace PellaDex.Media.Vorbis;

using System.Collections.Generic;
using System.IO;

// A Huffman codebook with its optional vector lookup table, decoded as the setup header stores it.
internal sealed class Codebook
{
	private const int FastBits = 10;

	private readonly int[] _lengths;
	// Entries whose reversed codeword fits in FastBits, indexed by the next bits of the stream;
	// -1 where the codeword is longer.
	private readonly int[] _fast = new int[1 << FastBits];
	private readonly Dictionary<long, int> _long = new();
	private readonly int _maxLength;
	private readonly float[]? _vectors;

	private Codebook(int dimensions, int[] lengths, float[]? vectors)
	{
		Dimensions = dimensions;
		_lengths = lengths;
		_vectors = vectors;
		Entries = lengths.Length;
		BuildCodes();
		foreach (int length in lengths) _maxLength = Math.Max(_maxLength, length);
	}

	public int Dimensions { get; }

	public int Entries { get; }

	public bool HasVectors => _vectors != null;

	public static Codebook Read(BitReader r)
	{
		if (r.Read(24) != 0x564342) throw new InvalidDataException(Strings.BadVorbisSetup);
		int dimensions = (int)r.Read(16);
		int entries = (int)r.Read(24);
		int[] lengths = new int[entries];

		if (!r.Flag())
		{
			// Unordered: each entry has its own length, or none when sparse and unused.
			bool sparse = r.Flag();
			for (int i = 0; i < entries; i++)
				lengths[i] = !sparse || r.Flag() ? (int)r.Read(5) + 1 : 0;
		}
		else
		{
			// Ordered: runs of entries of rising length.
			int entry = 0;
			for (int length = (int)r.Read(5) + 1; entry < entries; length++)
			{
				int count = (int)r.Read(BitReader.ILog(entries - entry));
				if (entry + count > entries || length > 32) throw new InvalidDataException(Strings.BadVorbisSetup);
				for (int i = 0; i < count; i++) lengths[entry++] = length;
			}
		}

		float[]? vectors = null;
		int lookup = (int)r.Read(4);
		if (lookup is 1 or 2)
		{
			float minimum = Float32(r.Read(32));
			float delta = Float32(r.Read(32));
			int valueBits = (int)r.Read(4) + 1;
			bool sequence = r.Flag();
			long count = lookup == 1 ? Lookup1Values(entries, dimensions) : (long)entries * dimensions;
			uint[] multiplicands = new uint[count];
			for (long i = 0; i < count; i++) multiplicands[i] = r.Read(valueBits);

			vectors = new float[(long)entries * dimensions];
			for (int e = 0; e < entries; e++)
			{
				float last = 0;
				long divisor = 1;
				for (int d = 0; d < dimensions; d++)
				{
					// Type 1 spreads the entry number over the dimensions in base count; type 2
					// keeps one row of multiplicands per entry.
					long offset = lookup == 1 ? e / divisor % count : (long)e * dimensions + d;
					float value = multiplicands[offset] * delta + minimum + last;
					if (sequence) last = value;
					vectors[(long)e * dimensions + d] = value;
					divisor *= count;
				}
			}
		}
		else if (lookup != 0) throw new InvalidDataException(Strings.BadVorbisSetup);

		if (r.EndOfPacket) throw new InvalidDataException(Strings.BadVorbisSetup);
		return new Codebook(dimensions, lengths, vectors);
	}

	/// <summary>The entry number of the next codeword, or -1 at the packet's end.</summary>
	public int DecodeScalar(BitReader r)
	{
		int entry = _fast[r.Peek(FastBits)];
		if (entry >= 0)
		{
			r.Skip(_lengths[entry]);
			return r.EndOfPacket ? -1 : entry;
		}

		// Longer codewords are read a bit at a time past the fast table's reach.
		uint code = r.Read(FastBits);
		for (int length = FastBits + 1; length <= _maxLength; length++)
		{
			code |= r.Read(1) << (length - 1);
			if (r.EndOfPacket) return -1;
			if (_long.TryGetValue(((long)length << 32) | code, out entry)) return entry;
		}

		return -1;
	}

	/// <summary>The vector of the next codeword, or empty at the packet's end.</summary>
	public ReadOnlySpan<float> DecodeVector(BitReader r)
	{
		int entry = DecodeScalar(r);
		return entry < 0 ? ReadOnlySpan<float>.Empty : _vectors.AsSpan(entry * Dimensions, Dimensions);
	}

	/// <summary>
	/// Codewords go to the entries in order, each the lowest free one of its length; they are
	/// stored bit-reversed because the stream delivers their first bit lowest.
	/// </summary>
	private void BuildCodes()
	{
		Array.Fill(_fast, -1);
		// A book of one used entry decodes it whatever its bit says.
		if (_lengths.Count(length => length > 0) == 1)
		{
			Array.Fill(_fast, Array.FindIndex(_lengths, length => length > 0));
			return;
		}

		uint[] marker = new uint[33];
		for (int i = 0; i < _lengths.Length; i++)
		{
			int length = _lengths[i];
			if (length == 0) continue;
			uint code = marker[length];
			if (length < 32 && (code >> length) != 0) throw new InvalidDataException(Strings.BadVorbisSetup);

			for (int j = length; j > 0; j--)
			{
				if ((marker[j] & 1) != 0)
				{
					marker[j] = j == 1 ? marker[1] + 1 : marker[j - 1] << 1;
					break;
				}
				marker[j]++;
			}
			uint taken = code;
			for (int j = length + 1; j < 33; j++)
			{
				if ((marker[j] >> 1) != taken) break;
				taken = marker[j];
				marker[j] = marker[j - 1] << 1;
			}

			uint reversed = 0;
			for (int b = 0; b < length; b++) reversed |= ((code >> b) & 1) << (length - 1 - b);
			if (length <= FastBits)
			{
				for (uint fill = reversed; fill < 1 << FastBits; fill += 1u << length) _fast[fill] = i;
			}
			else
			{
				_long[((long)length << 32) | reversed] = i;
			}
		}
	}

	/// <summary>The largest count whose power of the dimensions does not pass the entries.</summary>
	private static long Lookup1Values(int entries, int dimensions)
	{
		long r = (long)Math.Floor(Math.Pow(entries, 1.0 / dimensions));
		while (Math.Pow(r + 1, dimensions) <= entries) r++;
		while (r > 0 && Math.Pow(r, dimensions) > entries) r--;
		return r;
	}

	// Vorbis's own float format: 21-bit mantissa, sign bit, 10-bit exponent biased by 788.
	private static float Float32(uint x)
	{
		double mantissa = x & 0x1fffff;
		if ((x & 0x80000000) != 0) mantissa = -mantissa;
		return (float)Math.ScaleB(mantissa, (int)((x & 0x7fe00000) >> 21) - 788);
	}
}
