using System;
using System.Collections.Generic;

namespace PellaDex.Media.Video;

// The names of the three native libraries and the major version expected of each.
public static class FfmpegLibraries
{
	public const string Avutil = "avutil";
	public const string Avcodec = "avcodec";
	public const string Avformat = "avformat";

	/// <summary>
	/// Unknown names throw; the decoder's struct offsets depend on these majors.
	/// </summary>
	public static int Major(string name) => name switch
	{
		Avutil => FfmpegAbi.AvutilMajor,
		Avcodec => FfmpegAbi.AvcodecMajor,
		Avformat => FfmpegAbi.AvformatMajor,
		_ => throw new ArgumentException(name, nameof(name))
	};

	// Dependency order.
	public static IReadOnlyList<string> LoadOrder { get; } = [Avutil, Avcodec, Avformat];
}
