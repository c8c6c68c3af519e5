using System;

namespace PellaDex.Media.Video;

public static class FfmpegErrors
{
	// AVERROR(EAGAIN): EAGAIN is 11 on Linux and 35 on Apple platforms.
	private const int DarwinAgain = -35;

	/// <summary>
	/// Compared against codec results to tell "needs more input" from a failure.
	/// </summary>
	public static int Again => OperatingSystem.IsMacOS() ? DarwinAgain : FfmpegAbi.ErrorAgain;
}
