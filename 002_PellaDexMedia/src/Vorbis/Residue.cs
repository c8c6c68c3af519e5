namespace PellaDex.Media.Vorbis;

using System.IO;

// Residue types 0, 1 and 2: the spectral fine structure, coded in partitions by classification.
internal sealed class Residue
{
	private readonly int _type;
	private readonly int _begin;
	private readonly int _end;
	private readonly int _partitionSize;
	private readonly int _classifications;
	private readonly Codebook _classbook;
	// Per classification, the book of each of the eight passes, or null.
	private readonly Codebook?[][] _books;

	private Residue(int type, int begin, int end, int partitionSize, int classifications,
		Codebook classbook, Codebook?[][] books)
	{
		_type = type;
		_begin = begin;
		_end = end;
		_partitionSize = partitionSize;
		_classifications = classifications;
		_classbook = classbook;
		_books = books;
	}

	public static Residue Read(BitReader r, int type, Codebook[] books)
	{
		int begin = (int)r.Read(24);
		int end = (int)r.Read(24);
		int partitionSize = (int)r.Read(24) + 1;
		int classifications = (int)r.Read(6) + 1;
		int classbook = (int)r.Read(8);
		if (classbook >= books.Length) throw new InvalidDataException(Strings.BadVorbisSetup);

		int[] cascade = new int[classifications];
		for (int i = 0; i < classifications; i++)
		{
			int low = (int)r.Read(3);
			int high = r.Flag() ? (int)r.Read(5) : 0;
			cascade[i] = high * 8 + low;
		}

		var passBooks = new Codebook?[classifications][];
		for (int i = 0; i < classifications; i++)
		{
			passBooks[i] = new Codebook?[8];
			for (int j = 0; j < 8; j++)
			{
				if ((cascade[i] & (1 << j)) == 0) continue;
				int book = (int)r.Read(8);
				if (book >= books.Length || !books[book].HasVectors) throw new InvalidDataException(Strings.BadVorbisSetup);
				passBooks[i][j] = books[book];
			}
		}

		return new Residue(type, begin, end, partitionSize, classifications, books[classbook], passBooks);
	}

	/// <summary>
	/// Adds the packet's residue into the channels' vectors of n values (half the block); channels
	/// marked not to decode stay as they are.
	/// </summary>
	public void Decode(BitReader r, float[][] vectors, bool[] doNotDecode, int n)
	{
		if (_type != 2)
		{
			DecodeVectors(r, vectors, doNotDecode, n);
			return;
		}

		// Type 2 codes the channels interleaved as one vector, and decodes nothing when every
		// channel is unused.
		if (doNotDecode.All(skip => skip)) return;
		int channels = vectors.Length;
		float[] joined = new float[n * channels];
		DecodeVectors(r, [joined], [false], n * channels);
		for (int i = 0; i < n; i++)
			for (int c = 0; c < channels; c++) vectors[c][i] += joined[i * channels + c];
	}

	private void DecodeVectors(BitReader r, float[][] vectors, bool[] doNotDecode, int size)
	{
		int begin = Math.Min(_begin, size);
		int end = Math.Min(_end, size);
		int partitions = (end - begin) / _partitionSize;
		if (partitions <= 0) return;
		int perWord = _classbook.Dimensions;
		int[][] classes = new int[vectors.Length][];
		for (int c = 0; c < vectors.Length; c++) classes[c] = new int[partitions + perWord];

		for (int pass = 0; pass < 8; pass++)
		{
			int partition = 0;
			while (partition < partitions)
			{
				if (pass == 0)
				{
					for (int c = 0; c < vectors.Length; c++)
					{
						if (doNotDecode[c]) continue;
						int word = _classbook.DecodeScalar(r);
						if (word < 0) return;
						for (int i = perWord - 1; i >= 0; i--)
						{
							classes[c][partition + i] = word % _classifications;
							word /= _classifications;
						}
					}
				}

				for (int i = 0; i < perWord && partition < partitions; i++, partition++)
				{
					for (int c = 0; c < vectors.Length; c++)
					{
						if (doNotDecode[c]) continue;
						Codebook? book = _books[classes[c][partition]][pass];
						if (book == null) continue;
						if (!DecodePartition(r, book, vectors[c], begin + partition * _partitionSize)) return;
					}
				}
			}
		}
	}

	/// <summary>False at the packet's end, which ends the residue.</summary>
	private bool DecodePartition(BitReader r, Codebook book, float[] v, int offset)
	{
		int dims = book.Dimensions;
		if (_type == 0)
		{
			// Type 0 interleaves each vector's values a step apart across the partition.
			int step = _partitionSize / dims;
			for (int i = 0; i < step; i++)
			{
				ReadOnlySpan<float> entry = book.DecodeVector(r);
				if (entry.IsEmpty) return false;
				for (int j = 0; j < dims; j++) v[offset + i + j * step] += entry[j];
			}
		}
		else
		{
			for (int i = 0; i < _partitionSize; )
			{
				ReadOnlySpan<float> entry = book.DecodeVector(r);
				if (entry.IsEmpty) return false;
				for (int j = 0; j < dims && i < _partitionSize; j++) v[offset + i++] += entry[j];
			}
		}

		return true;
	}
}
