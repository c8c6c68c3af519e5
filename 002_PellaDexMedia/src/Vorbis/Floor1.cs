/*
 * Parses one floor-1 setup and rebuilds each packet's envelope from it. Read takes the setup's
 * partitions, their classes (dimensions, subclass bits, master and subclass books), the Y
 * multiplier and the X positions. The constructor then works out each point's sort order and its
 * neighbours. Decode reads a packet's raw Y values through the codebooks. Apply needs an array
 * Decode returned: it predicts each point from its neighbours, draws lines between the points in
 * use and multiplies the spectrum by the curve.
 */
namespace PellaDex.Media.Vorbis;

using System.IO;

// Floor type 1: a piecewise-linear spectral envelope, in dB steps, over points fixed by the setup.
internal sealed class Floor1
{
	/// <summary>
	/// Indexed by _multiplier - 1 to give the span of Y values; for example, 256 gives ILog(255) =
	/// 8 bits per end point and 86 gives 7.
	/// </summary>
	private static readonly int[] Ranges = [256, 128, 86, 64];

	// Step 0.546875 dB: the lookup the spec gives as a table is 10^((i - 255) * 7 / 256).
	private static readonly float[] InverseDb = BuildInverseDb();

	private readonly int[] _partitionClass;
	private readonly int[] _classDimensions;
	private readonly int[] _classSubclasses;
	private readonly int[] _classMasterbook;
	private readonly int[][] _subclassBooks;
	private readonly int _multiplier;
	private readonly int[] _x;
	// Point numbers in ascending X, and each point's neighbours among the points before it.
	private readonly int[] _sorted;
	private readonly int[] _low;
	private readonly int[] _high;

	private Floor1(int[] partitionClass, int[] dimensions, int[] subclasses, int[] masterbook,
		int[][] subclassBooks, int multiplier, int[] x)
	{
		_partitionClass = partitionClass;
		_classDimensions = dimensions;
		_classSubclasses = subclasses;
		_classMasterbook = masterbook;
		_subclassBooks = subclassBooks;
		_multiplier = multiplier;
		_x = x;
		_sorted = Enumerable.Range(0, x.Length).OrderBy(i => x[i]).ToArray();
		_low = new int[x.Length];
		_high = new int[x.Length];
		// Points 0 and 1 are the end points and have no neighbours. Later points look only at
		// earlier points: low is the nearest below in X, high the nearest above. For x = [0, 128,
		// 64, 32], point 2 gets low 0 and high 1, and point 3 gets low 0 and high 2.
		for (int i = 2; i < x.Length; i++)
		{
			int low = 0, high = 1;
			for (int j = 0; j < i; j++)
			{
				if (x[j] < x[i] && x[j] > x[low]) low = j;
				if (x[j] > x[i] && x[j] < x[high]) high = j;
			}
			_low[i] = low;
			_high[i] = high;
		}
	}

	public static Floor1 Read(BitReader r, int books)
	{
		int[] partitionClass = new int[r.Read(5)];
		int classes = 0;
		for (int i = 0; i < partitionClass.Length; i++)
		{
			partitionClass[i] = (int)r.Read(4);
			classes = Math.Max(classes, partitionClass[i] + 1);
		}

		int[] dimensions = new int[classes];
		int[] subclasses = new int[classes];
		int[] masterbook = new int[classes];
		int[][] subclassBooks = new int[classes][];
		for (int c = 0; c < classes; c++)
		{
			dimensions[c] = (int)r.Read(3) + 1;
			subclasses[c] = (int)r.Read(2);
			if (subclasses[c] != 0)
			{
				masterbook[c] = (int)r.Read(8);
				if (masterbook[c] >= books) throw new InvalidDataException(Strings.BadVorbisSetup);
			}
			// A class with s subclass bits has 2^s books, and each dimension picks one with the
			// next s bits of the master book's value.
			subclassBooks[c] = new int[1 << subclasses[c]];
			for (int j = 0; j < subclassBooks[c].Length; j++)
			{
				// Stored plus one, so a stored 0 means no book.
				subclassBooks[c][j] = (int)r.Read(8) - 1;
				if (subclassBooks[c][j] >= books) throw new InvalidDataException(Strings.BadVorbisSetup);
			}
		}

		int multiplier = (int)r.Read(2) + 1;
		int rangeBits = (int)r.Read(4);
		// The two end points sit at X 0 and 1 << rangeBits, ahead of the partition points, which
		// are listed in partition order.
		var x = new List<int> { 0, 1 << rangeBits };
		foreach (int c in partitionClass)
			for (int j = 0; j < dimensions[c]; j++) x.Add((int)r.Read(rangeBits));
		// Distinct X values keep every line's width nonzero in RenderPoint and RenderLine.
		if (x.Count > 65 || x.Distinct().Count() != x.Count) throw new InvalidDataException(Strings.BadVorbisSetup);

		return new Floor1(partitionClass, dimensions, subclasses, masterbook, subclassBooks, multiplier, x.ToArray());
	}

	/// <summary>The packet's floor points, or null when the channel is unused in this packet.</summary>
	public int[]? Decode(BitReader r, Codebook[] books)
	{
		if (!r.Flag()) return null;
		int range = Ranges[_multiplier - 1];
		int bits = BitReader.ILog(range - 1);
		int[] y = new int[_x.Length];
		y[0] = (int)r.Read(bits);
		y[1] = (int)r.Read(bits);
		int offset = 2;
		foreach (int c in _partitionClass)
		{
			int cbits = _classSubclasses[c];
			// For example, with cbits 2 and cval 0b1101, the first dimension uses subclass book 1
			// and the second uses book 3.
			int csub = (1 << cbits) - 1;
			// A -1 from DecodeScalar at the packet's end can land in y; the end check below then
			// throws the whole floor away.
			int cval = cbits > 0 ? books[_classMasterbook[c]].DecodeScalar(r) : 0;
			for (int j = 0; j < _classDimensions[c]; j++)
			{
				int book = _subclassBooks[c][cval & csub];
				cval >>= cbits;
				y[offset + j] = book >= 0 ? books[book].DecodeScalar(r) : 0;
			}
			offset += _classDimensions[c];
		}

		// A floor cut off by the packet's end leaves the channel unused.
		return r.EndOfPacket ? null : y;
	}

	/// <summary>Turns decoded points into the curve over n values (half the block) and multiplies the spectrum by it.</summary>
	public void Apply(int[] y, float[] spectrum, int n)
	{
		int range = Ranges[_multiplier - 1];
		bool[] used = new bool[_x.Length];
		int[] final = new int[_x.Length];
		used[0] = used[1] = true;
		final[0] = y[0];
		final[1] = y[1];
		for (int i = 2; i < _x.Length; i++)
		{
			int low = _low[i], high = _high[i];
			int predicted = RenderPoint(_x[low], final[low], _x[high], final[high], _x[i]);
			int value = y[i];
			// Below room, values alternate around the prediction: odd ones go down and even ones
			// go up. At or above room, they only go toward the side with more space. With range
			// 256 and predicted 100 (room 200), 5 gives 97, 4 gives 102 and 210 gives 210.
			int highRoom = range - predicted;
			int lowRoom = predicted;
			int room = highRoom < lowRoom ? highRoom * 2 : lowRoom * 2;
			if (value != 0)
			{
				// A point with an unused flag is left out when the lines are drawn, so its
				// neighbours join directly.
				used[low] = used[high] = used[i] = true;
				if (value >= room)
					final[i] = highRoom > lowRoom ? value - lowRoom + predicted : predicted - value + highRoom - 1;
				else
					final[i] = (value & 1) != 0 ? predicted - (value + 1) / 2 : predicted + value / 2;
			}
			else
			{
				final[i] = predicted;
			}
		}

		float[] curve = new float[n];
		// Point 0 has X 0, the lowest, so drawing starts there. Y is scaled by the multiplier into
		// InverseDb's index range.
		int lx = 0, ly = final[_sorted[0]] * _multiplier, hx = 0, hy = ly;
		for (int s = 1; s < _sorted.Length; s++)
		{
			int i = _sorted[s];
			if (!used[i]) continue;
			hx = _x[i];
			hy = final[i] * _multiplier;
			RenderLine(lx, ly, hx, hy, curve, n);
			lx = hx;
			ly = hy;
		}
		// If the last used point falls short of n, the curve stays flat at its level to the end.
		if (hx < n) RenderLine(hx, hy, n, hy, curve, n);

		for (int i = 0; i < n; i++) spectrum[i] *= curve[i];
	}

	private static int RenderPoint(int x0, int y0, int x1, int y1, int x)
	{
		int dy = y1 - y0;
		int adx = x1 - x0;
		// Integer division drops the remainder, so the prediction rounds toward y0.
		int err = Math.Abs(dy) * (x - x0);
		int off = err / adx;
		return dy < 0 ? y0 - off : y0 + off;
	}

	// Bresenham-style, with the integer steps the spec fixes so every decoder draws the same line.
	private static void RenderLine(int x0, int y0, int x1, int y1, float[] curve, int n)
	{
		int dy = y1 - y0;
		int adx = x1 - x0;
		int ady = Math.Abs(dy);
		// b is the whole step per X and ady keeps only the remainder that err builds up. For y 10
		// to 20 over X 0 to 4, the curve gets 10, 12, 15, 17, and X 4 is left to the next
		// segment's start.
		int b = dy / adx;
		int sy = dy < 0 ? b - 1 : b + 1;
		int x = x0, y = y0, err = 0;
		ady -= Math.Abs(b) * adx;
		if (x < n) curve[x] = InverseDb[Math.Clamp(y, 0, 255)];
		for (x = x0 + 1; x < x1 && x < n; x++)
		{
			err += ady;
			if (err >= adx)
			{
				err -= adx;
				y += sy;
			}
			else
			{
				y += b;
			}
			curve[x] = InverseDb[Math.Clamp(y, 0, 255)];
		}
	}

	private static float[] BuildInverseDb()
	{
		float[] table = new float[256];
		for (int i = 0; i < 256; i++) table[i] = (float)Math.Pow(10, (i - 255) * 7.0 / 256);
		return table;
	}
}
