namespace PellaDex.Media.Video;

// One decoded frame: tightly-packed RGBA, top-down, color already converted.
public sealed record VideoFrame(double Time, int Width, int Height, byte[] Rgba);
