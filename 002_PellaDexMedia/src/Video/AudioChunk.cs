namespace PellaDex.Media.Video;

// One run of decoded audio: float PCM, interleaved, timestamped in seconds.
public sealed record AudioChunk(double Time, int SampleRate, int Channels, float[] Samples);
