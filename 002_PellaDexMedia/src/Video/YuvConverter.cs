namespace PellaDex.Media.Video;

// Converts planar YUV (4:2:0, or 4:4:4 with full chroma) to RGBA. BT.709 when the frame names it,
// BT.601 otherwise; limited or full range as the frame says.
internal static unsafe class YuvConverter
{
	public static void ToRgba(nint frame, int width, int height, bool fullChroma, byte[] rgba)
	{
		// AVFrame: data[0] is Y, data[1] and data[2] the chroma planes.
		byte* y = (byte*)Ffmpeg.PointerAt(frame, 0);
		byte* u = (byte*)Ffmpeg.PointerAt(frame, sizeof(nint));
		byte* v = (byte*)Ffmpeg.PointerAt(frame, 2 * sizeof(nint));
		int luma = Ffmpeg.Int32At(frame, FfmpegAbi.FrameLinesize);
		int chromaU = Ffmpeg.Int32At(frame, 68);
		int chromaV = Ffmpeg.Int32At(frame, 72);
		bool pc = Ffmpeg.Int32At(frame, FfmpegAbi.FrameColorRange) == FfmpegAbi.RangeFull;       // full (JPEG) range
		bool bt709 = Ffmpeg.Int32At(frame, FfmpegAbi.FrameColorspace) == FfmpegAbi.SpaceBt709;

		double kb = bt709 ? 0.0722 : 0.114;    // blue weight
		double kr = bt709 ? 0.2126 : 0.299;    // red weight
		double kg = 1.0 - kr - kb;             // green weight
		// Limited range spreads luma 16..235 (219 steps) and chroma 224 steps over 0..255.
		double yScale = pc ? 1.0 : 255.0 / 219.0;
		double cScale = pc ? 1.0 : 255.0 / 224.0;
		int black = pc ? 0 : 16;

		// For BT.601 red gets 2 * (1 - 0.299) = 1.402 per unit of V.
		double ry = 2.0 * (1.0 - kr) * cScale;
		double bu = 2.0 * (1.0 - kb) * cScale;
		double gu = -2.0 * (1.0 - kb) * kb / kg * cScale;
		double gv = -2.0 * (1.0 - kr) * kr / kg * cScale;

		for (int row = 0; row < height; row++)
		{
			// In 4:2:0 each chroma sample covers 2 x 2 luma samples, so row and column are halved.
			int cr = fullChroma ? row : row / 2;
			// Rows are addressed by stride, which may exceed the width.
			byte* lumaRow = y + row * luma;
			byte* uRow = u + cr * chromaU;
			byte* vRow = v + cr * chromaV;
			int output = row * width * 4;

			for (int col = 0; col < width; col++)
			{
				int cc = fullChroma ? col : col / 2;
				double yy = (lumaRow[col] - black) * yScale;
				double su = uRow[cc] - 128.0;
				double sv = vRow[cc] - 128.0;

				rgba[output++] = Clamp(yy + ry * sv);
				rgba[output++] = Clamp(yy + gu * su + gv * sv);
				rgba[output++] = Clamp(yy + bu * su);
				rgba[output++] = 255;
			}
		}
	}

	/// <summary>
	/// Rounds to nearest and clamps values outside 0..255.
	/// </summary>
	private static byte Clamp(double v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5);
}
