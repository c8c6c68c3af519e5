/*
 * Parses the three Vorbis header packets into one immutable setup. The identification packet gives
 * the channel count, sample rate and the two block sizes; the comment packet is checked only for
 * its type byte and signature; the setup packet yields codebooks, floors, residues, mappings and
 * modes in that order. Later tables are read using what came before: floors get the codebook
 * count, residues the codebooks themselves, and mappings the channel, floor and residue counts.
 * Any value outside what is supported throws InvalidDataException.
 */
namespace PellaDex.Media.Vorbis;

using System.IO;

// The three Vorbis header packets: identification, comments and setup. Floor type 0 is not
// supported; time domain transforms, window and transform types must be zero.
internal sealed class VorbisSetup
{
	private VorbisSetup(int channels, int sampleRate, int block0, int block1,
		Codebook[] books, Floor1[] floors, Residue[] residues, Mapping[] mappings, Mode[] modes)
	{
		this.Channels = channels;
		this.SampleRate = sampleRate;
		this.ShortBlock = block0;
		this.LongBlock = block1;
		this.Codebooks = books;
		this.Floors = floors;
		this.Residues = residues;
		this.Mappings = mappings;
		this.Modes = modes;
	}

	public int Channels { get; }

	public int SampleRate { get; }

	public int ShortBlock { get; }

	public int LongBlock { get; }

	public Codebook[] Codebooks { get; }

	public Floor1[] Floors { get; }

	public Residue[] Residues { get; }

	public Mapping[] Mappings { get; }

	public Mode[] Modes { get; }

	public static VorbisSetup Read(byte[] identification, byte[] comments, byte[] setup)
	{
		BitReader head = new BitReader(identification);
		ExpectHeader(head, 1);
		// After the type byte and signature, the 32-bit version field must be zero.
		if (head.Read(32) != 0) throw new InvalidDataException("Not an Ogg Vorbis stream");

		int channels = (int)head.Read(8);
		int sampleRate = (int)head.Read(32);
		head.Read(32);                                  // maximum bitrate
		head.Read(32);                                  // nominal bitrate
		head.Read(32);                                  // minimum bitrate
		// Each block size is stored as a 4-bit exponent, so 8 gives 256 and 11 gives 2048; the
		// check below keeps both within 64 to 8192 with the short one no larger than the long one,
		// and requires the framing flag to be set.
		int blockSize0 = 1 << (int)head.Read(4);
		int blockSize1 = 1 << (int)head.Read(4);
		if (channels == 0 || sampleRate == 0 || blockSize0 < 64 || blockSize1 > 8192
			|| blockSize0 > blockSize1 || !head.Flag())
			throw new InvalidDataException("Not an Ogg Vorbis stream");

		ExpectHeader(new BitReader(comments), 3);
		BitReader bs = new BitReader(setup);
		ExpectHeader(bs, 5);

		// Counts are stored minus one, so the 8-bit field allows 1 to 256 codebooks and each 6-bit
		// field below 1 to 64 entries.
		Codebook[] books = new Codebook[(int)bs.Read(8) + 1];
		for (int i = 0; i < books.Length; i++) books[i] = Codebook.Read(bs);

		// Time domain transforms are unused.
		uint transforms = bs.Read(6) + 1;
		for (int i = 0; i < transforms; i++)
			if (bs.Read(16) != 0) throw new InvalidDataException("Damaged or unsupported Vorbis setup");

		Floor1[] floors = new Floor1[(int)bs.Read(6) + 1];
		for (int i = 0; i < floors.Length; i++)
		{
			uint type = bs.Read(16);
			floors[i] = type switch
			{
				0 => throw new InvalidDataException(
					"Vorbis floor type 0 is not supported (no current encoder produces it)"),
				1 => Floor1.Read(bs, books.Length),
				_ => throw new InvalidDataException("Damaged or unsupported Vorbis setup")
			};
		}

		Residue[] residues = new Residue[(int)bs.Read(6) + 1];
		for (int i = 0; i < residues.Length; i++)
		{
			int type = (int)bs.Read(16);
			// Only residue types 0, 1 and 2 are accepted; the type is passed on to Residue.Read.
			if (type > 2) throw new InvalidDataException("Damaged or unsupported Vorbis setup");
			residues[i] = Residue.Read(bs, type, books);
		}

		Mapping[] mappings = new Mapping[(int)bs.Read(6) + 1];
		for (int i = 0; i < mappings.Length; i++)
			mappings[i] = Mapping.Read(bs, channels, floors.Length, residues.Length);

		Mode[] modes = new Mode[(int)bs.Read(6) + 1];
		for (int i = 0; i < modes.Length; i++)
		{
			bool longBlock = bs.Flag();
			uint window = bs.Read(16);                  // window type
			uint transform = bs.Read(16);               // transform type
			int mapping = (int)bs.Read(8);
			// A mode's mapping index must refer to one of the mappings already read.
			if (window != 0 || transform != 0 || mapping >= mappings.Length)
				throw new InvalidDataException("Damaged or unsupported Vorbis setup");
			modes[i] = new Mode(longBlock, mapping);
		}

		// The setup packet must end with a set framing flag, and the reader must not report
		// EndOfPacket after it.
		if (!bs.Flag() || bs.EndOfPacket) throw new InvalidDataException("Damaged or unsupported Vorbis setup");

		return new VorbisSetup(channels, sampleRate, blockSize0, blockSize1,
			books, floors, residues, mappings, modes);
	}

	private static void ExpectHeader(BitReader r, int type)
	{
		// Every header starts with its packet type byte followed by the six bytes of the ASCII
		// text vorbis.
		if ((int)r.Read(8) != type) throw new InvalidDataException("Not an Ogg Vorbis stream");
		foreach (char c in "vorbis")
			if (r.Read(8) != c) throw new InvalidDataException("Not an Ogg Vorbis stream");
	}
}
