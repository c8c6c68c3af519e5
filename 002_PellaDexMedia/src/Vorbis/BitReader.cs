namespace PellaDex.Media.Vorbis;

// Vorbis packs fields least significant bit first. Reading past the packet's end gives zero bits and
// sets EndOfPacket, which the decoder treats as the spec says for each place it can happen.
internal sealed class BitReader
{
	private readonly byte[] _data;
	private long _bit;

	public BitReader(byte[] data) => _data = data;

	public bool EndOfPacket { get; private set; }

	public uint Read(int bits)
	{
		uint value = 0;
		for (int i = 0; i < bits; )
		{
			long index = _bit >> 3;
			if (index >= _data.Length)
			{
				EndOfPacket = true;
				return value;
			}

			// Take as many bits as remain in the current byte.
			int offset = (int)(_bit & 7);
			int take = Math.Min(8 - offset, bits - i);
			uint part = (uint)(_data[index] >> offset) & ((1u << take) - 1);
			value |= part << i;
			i += take;
			_bit += take;
		}

		return value;
	}

	public bool Flag() => Read(1) != 0;

	/// <summary>Up to 24 bits ahead without moving; bits past the end read as zero.</summary>
	public uint Peek(int bits)
	{
		long index = _bit >> 3;
		ulong window = 0;
		for (int i = 0; i < 4 && index + i < _data.Length; i++) window |= (ulong)_data[index + i] << (8 * i);
		return (uint)(window >> (int)(_bit & 7)) & ((1u << bits) - 1);
	}

	public void Skip(int bits)
	{
		_bit += bits;
		if (_bit > (long)_data.Length * 8) EndOfPacket = true;
	}

	/// <summary>The number of bits needed to hold the value: 0 gives 0, 1 gives 1, 7 gives 3.</summary>
	public static int ILog(long value)
	{
		int bits = 0;
		while (value > 0) { bits++; value >>= 1; }
		return bits;
	}
}
