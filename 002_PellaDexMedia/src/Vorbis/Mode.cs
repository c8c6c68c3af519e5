namespace PellaDex.Media.Vorbis;

// A packet's mode: its block size (short or long) and the mapping that decodes it.
internal sealed record Mode(bool LongBlock, int Mapping);
