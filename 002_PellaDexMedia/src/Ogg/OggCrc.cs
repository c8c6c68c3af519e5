using System;

namespace PellaDex.Media.Ogg;

// Ogg's page checksum: CRC-32 with polynomial 0x04c11db7, not reflected, initial value zero,
// computed with the checksum field itself taken as zero.
internal static class OggCrc
{
	private const int ChecksumOffset = 22;

	public static uint Compute(ReadOnlySpan<byte> page)
	{
		uint crc = 0;
		for (int i = 0; i < page.Length; i++)
		{
			// Bytes 22 to 25 hold the checksum, so a page that already carries one gives the same
			// result.
			byte b = i is >= ChecksumOffset and < 26 ? (byte)0 : page[i];
			crc = (crc << 8) ^ _table[(int)((crc >> 24) ^ b) & 0xff];
		}

		return crc;
	}

	private static readonly uint[] _table = BuildTable();

	private static uint[] BuildTable()
	{
		var table = new uint[256];
		for (uint i = 0; i < 256; i++)
		{
			uint r = i << 24;
			for (int j = 0; j < 8; j++)
				r = (r & 0x80000000u) != 0 ? (r << 1) ^ 0x04c11db7u : r << 1;
			table[i] = r;
		}

		return table;
	}
}
