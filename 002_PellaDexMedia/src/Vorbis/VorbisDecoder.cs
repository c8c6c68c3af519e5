namespace PellaDex.Media.Vorbis;

using System.Collections.Generic;
using System.IO;
using PellaDex.Media.Ogg;

/// <summary>
/// Decodes an Ogg Vorbis file packet by packet into interleaved float PCM. A damaged page throws
/// when decoding reaches it, with OggReader's message.
/// </summary>
public sealed class VorbisDecoder
{
	private readonly VorbisSetup _setup;
	private readonly IEnumerator<OggPacket> _packets;
	private readonly Imdct _short;
	private readonly Imdct _long;
	// The right half of the last block, windowed, waiting for the next block to overlap it.
	private float[][]? _overlap;
	private int _previousSize;
	private long _samples;
	private bool _ended;

	public VorbisDecoder(byte[] file)
	{
		_packets = OggReader.Packets(file).GetEnumerator();
		byte[][] headers = new byte[3][];
		for (int i = 0; i < 3; i++)
			headers[i] = _packets.MoveNext() ? _packets.Current.Data : throw new InvalidDataException(Strings.NotVorbis);
		_setup = VorbisSetup.Read(headers[0], headers[1], headers[2]);
		_short = new Imdct(_setup.ShortBlock);
		_long = new Imdct(_setup.LongBlock);
	}

	public int Channels => _setup.Channels;

	public int SampleRate => _setup.SampleRate;

	/// <summary>
	/// The next packet's samples, interleaved (possibly none, as for the first audio packet), or
	/// null at the stream's end.
	/// </summary>
	public float[]? Read()
	{
		if (_ended || !_packets.MoveNext())
		{
			_ended = true;
			return null;
		}

		OggPacket packet = _packets.Current;
		float[][]? block = DecodeBlock(packet.Data, out int size);
		if (block == null) return [];

		float[] output = [];
		if (_overlap != null)
		{
			// From the centre of the previous block to the centre of this one.
			int count = _previousSize / 4 + size / 4;
			int shift = size / 4 - _previousSize / 4;
			output = new float[count * Channels];
			for (int c = 0; c < Channels; c++)
			{
				for (int k = 0; k < count; k++)
				{
					float value = k < _overlap[c].Length ? _overlap[c][k] : 0;
					int at = k + shift;
					if (at >= 0) value += block[c][at];
					output[k * Channels + c] = value;
				}
			}
		}

		_overlap = new float[Channels][];
		for (int c = 0; c < Channels; c++) _overlap[c] = block[c][(size / 2)..];
		_previousSize = size;

		// The last page's granule position is the stream's length in samples; the final block is
		// cut to it.
		long frames = output.Length / Channels;
		if (packet.IsLastOfStream && packet.GranulePosition >= 0 && _samples + frames > packet.GranulePosition)
		{
			frames = Math.Max(0, packet.GranulePosition - _samples);
			output = output[..(int)(frames * Channels)];
		}
		_samples += frames;
		if (packet.IsLastOfStream) _ended = true;
		return output;
	}

	/// <summary>One audio packet to a windowed block of time samples per channel; null for a packet to skip.</summary>
	private float[][]? DecodeBlock(byte[] data, out int size)
	{
		size = 0;
		BitReader r = new BitReader(data);
		// Packets with the type bit set are headers, which have no audio.
		if (r.Flag()) return null;
		int modeNumber = (int)r.Read(BitReader.ILog(_setup.Modes.Length - 1));
		if (r.EndOfPacket || modeNumber >= _setup.Modes.Length) return null;
		Mode mode = _setup.Modes[modeNumber];
		size = mode.LongBlock ? _setup.LongBlock : _setup.ShortBlock;
		bool previousLong = true, nextLong = true;
		if (mode.LongBlock)
		{
			previousLong = r.Flag();
			nextLong = r.Flag();
		}

		Mapping mapping = _setup.Mappings[mode.Mapping];
		int channels = Channels;
		int half = size / 2;
		var floors = new int[]?[channels];
		bool[] unused = new bool[channels];
		for (int c = 0; c < channels; c++)
		{
			floors[c] = _setup.Floors[mapping.SubmapFloor[mapping.Mux[c]]].Decode(r, _setup.Codebooks);
			unused[c] = floors[c] == null;
		}

		// Coupled channels are decoded together whenever either of them has a floor.
		bool[] noResidue = (bool[])unused.Clone();
		for (int i = 0; i < mapping.Magnitude.Length; i++)
		{
			if (!noResidue[mapping.Magnitude[i]] || !noResidue[mapping.Angle[i]])
				noResidue[mapping.Magnitude[i]] = noResidue[mapping.Angle[i]] = false;
		}

		float[][] spectra = new float[channels][];
		for (int c = 0; c < channels; c++) spectra[c] = new float[half];
		for (int s = 0; s < mapping.SubmapFloor.Length; s++)
		{
			var members = Enumerable.Range(0, channels).Where(c => mapping.Mux[c] == s).ToArray();
			_setup.Residues[mapping.SubmapResidue[s]].Decode(r,
				members.Select(c => spectra[c]).ToArray(), members.Select(c => noResidue[c]).ToArray(), half);
		}

		// Square polar coupling, undone in reverse order.
		for (int i = mapping.Magnitude.Length - 1; i >= 0; i--)
		{
			float[] m = spectra[mapping.Magnitude[i]], a = spectra[mapping.Angle[i]];
			for (int j = 0; j < half; j++)
			{
				float mag = m[j], ang = a[j];
				if (mag > 0)
				{
					if (ang > 0) { m[j] = mag; a[j] = mag - ang; }
					else { a[j] = mag; m[j] = mag + ang; }
				}
				else
				{
					if (ang > 0) { m[j] = mag; a[j] = mag + ang; }
					else { a[j] = mag; m[j] = mag - ang; }
				}
			}
		}

		float[] window = Window(size, previousLong, nextLong);
		float[][] block = new float[channels][];
		for (int c = 0; c < channels; c++)
		{
			if (unused[c])
			{
				block[c] = new float[size];
				continue;
			}
			_setup.Floors[mapping.SubmapFloor[mapping.Mux[c]]].Apply(floors[c]!, spectra[c], half);
			block[c] = (mode.LongBlock ? _long : _short).Inverse(spectra[c]);
			for (int i = 0; i < size; i++) block[c][i] *= window[i];
		}

		return block;
	}

	private readonly Dictionary<(int, bool, bool), float[]> _windows = new();

	/// <summary>
	/// The Vorbis power-complementary window; a long block next to a short one slopes over the short
	/// block's span only.
	/// </summary>
	private float[] Window(int size, bool previousLong, bool nextLong)
	{
		bool isLong = size == _setup.LongBlock && size != _setup.ShortBlock;
		previousLong |= !isLong;
		nextLong |= !isLong;
		if (_windows.TryGetValue((size, previousLong, nextLong), out float[]? cached)) return cached;

		int shortBlock = _setup.ShortBlock;
		int leftStart = previousLong ? 0 : size / 4 - shortBlock / 4;
		int leftN = previousLong ? size / 2 : shortBlock / 2;
		int rightStart = nextLong ? size / 2 : size * 3 / 4 - shortBlock / 4;
		int rightN = nextLong ? size / 2 : shortBlock / 2;
		float[] w = new float[size];
		for (int i = 0; i < size; i++)
		{
			if (i < leftStart) w[i] = 0;
			else if (i < leftStart + leftN) w[i] = Slope((i - leftStart + 0.5) / leftN);
			else if (i < rightStart) w[i] = 1;
			else if (i < rightStart + rightN) w[i] = Slope((i - rightStart + 0.5) / rightN + 1);
			else w[i] = 0;
		}

		_windows[(size, previousLong, nextLong)] = w;
		return w;
	}

	private static float Slope(double t)
	{
		double s = Math.Sin(t * Math.PI / 2);
		return (float)Math.Sin(Math.PI / 2 * s * s);
	}
}
