/*
 * Reads a mapping from the setup and checks every channel, floor and residue number it holds
 * against the given counts. Mux sends each channel to a submap, and the submap names the floor and
 * residue used. Each Magnitude/Angle pair at the same index is one coupling step.
 */
namespace PellaDex.Media.Vorbis;

using System.IO;

// Mapping type 0: which floor and residue each channel uses, and the channel pairs coupled for
// square polar stereo.
internal sealed class Mapping
{
	private Mapping(int[] magnitude, int[] angle, int[] mux, int[] submapFloor, int[] submapResidue)
	{
		Magnitude = magnitude;
		Angle = angle;
		Mux = mux;
		SubmapFloor = submapFloor;
		SubmapResidue = submapResidue;
	}

	public int[] Magnitude { get; }

	public int[] Angle { get; }

	// The submap of each channel.
	public int[] Mux { get; }

	public int[] SubmapFloor { get; }

	public int[] SubmapResidue { get; }

	public static Mapping Read(BitReader r, int channels, int floors, int residues)
	{
		if (r.Read(16) != 0) throw new InvalidDataException(Strings.BadVorbisSetup);
		int submaps = r.Flag() ? (int)r.Read(4) + 1 : 1;
		int steps = r.Flag() ? (int)r.Read(8) + 1 : 0;
		// Channel numbers take ILog(channels - 1) bits: 1 bit for stereo, 3 bits for six channels.
		int bits = BitReader.ILog(channels - 1);
		int[] magnitude = new int[steps];
		int[] angle = new int[steps];
		for (int i = 0; i < steps; i++)
		{
			magnitude[i] = (int)r.Read(bits);
			angle[i] = (int)r.Read(bits);
			if (magnitude[i] == angle[i] || magnitude[i] >= channels || angle[i] >= channels)
				throw new InvalidDataException(Strings.BadVorbisSetup);
		}

		// Reserved bits that must be zero.
		if (r.Read(2) != 0) throw new InvalidDataException(Strings.BadVorbisSetup);
		int[] mux = new int[channels];
		// With a single submap no mux bits are stored, and every channel stays on submap 0.
		if (submaps > 1)
		{
			for (int c = 0; c < channels; c++)
			{
				mux[c] = (int)r.Read(4);
				if (mux[c] >= submaps) throw new InvalidDataException(Strings.BadVorbisSetup);
			}
		}

		int[] floor = new int[submaps];
		int[] residue = new int[submaps];
		for (int i = 0; i < submaps; i++)
		{
			r.Read(8);                                  // unused time configuration
			floor[i] = (int)r.Read(8);
			residue[i] = (int)r.Read(8);
			if (floor[i] >= floors || residue[i] >= residues) throw new InvalidDataException(Strings.BadVorbisSetup);
		}

		return new Mapping(magnitude, angle, mux, floor, residue);
	}
}
