using System;
using System.Runtime.CompilerServices;

namespace PellaDex.Data.Upscale;

/// <summary>
/// A compact two-times nearest-neighbour edge-smoothing upsampler.
/// <para>
/// It follows the corner logic of xBRZ/Scale2x: every output pixel is attributed
/// to one of the four corners of the source pixel, and a corner is only smoothed
/// when the evidence is strong enough. Flat areas, gradients and anti-aliased
/// text are therefore left untouched, while steps and diagonals change.</para>
/// </summary>
public static class Xbrz2x
{
	private const double EqualColorTolerance = 30.0;
	private const double DominantDirectionThreshold = 3.6;
	private const double SteepDirectionThreshold = 2.2;
	private const double CenterWeight = 4.0;

	private const byte None = 0;
	private const byte Normal = 1;
	private const byte Dominant = 2;

	/// <summary>
	/// Returns a pixel buffer twice as wide and twice as high as the source, scaled by
	/// <c>2x</c>.
	/// </summary>
	public static uint[] Scale(uint[] source, int width, int height)
	{
		// Corner weights for the whole image must exist before any output is written, because each
		// pixel's corners are decided by 2x2 blocks that also cover its neighbours.
		byte[] blend = Corners(source, width, height);

		uint[] output = new uint[width * 2 * height * 2];
		for (int y = 0; y < height; ++y)
			for (int x = 0; x < width; ++x)
			{
				uint p = source[y * width + x];
				// This is the top-left of the 2x2 output block, and output rows are width*2 long.
				// Example: width 3, x 1, y 1 gives 2*6 + 2 = 14.
				int o = (y * 2) * width * 2 + x * 2;
				// Start from a plain copy, because the corner blends below mix into these values.
				output[o] = output[o + 1] = output[o + width * 2] = output[o + width * 2 + 1] = p;
				for (int corner = 0; corner < 4; ++corner)
					ScaleCorner(source, width, height, blend, output, x, y, corner);
			}
		return output;
	}

	/// <summary>
	/// Records, for every source pixel, how strongly each of its four corners wants to
	/// be smoothed. Walking a 4x4 neighbourhood around each 2x2 block is the classic corner test.
	/// </summary>
	private static byte[] Corners(uint[] s, int w, int h)
	{
		byte[] blend = new byte[w * h * 4];
		// Starting at -1 tests the blocks that straddle the top and left border. At clamps the
		// coordinates, and Mark drops pixels that fall outside.
		for (int y = -1; y < h; ++y)
		{
			for (int x = -1; x < w; ++x)
			{
				uint P(int dx, int dy) => At(s, w, h, x + dx, y + dy);

				uint a = P(0, -1), b = P(1, -1), c = P(-1, 0), d = P(0, 0), e = P(1, 0);
				uint f = P(2, 0), g = P(-1, 1), h2 = P(0, 1), i = P(1, 1), j = P(2, 1);
				uint k = P(0, 2), l = P(1, 2);

				// When both rows or both columns are exactly equal, the block is a straight edge
				// or a flat area, which is never smoothed.
				if (d == e && h2 == i || d == h2 && e == i)
					continue;

				// left sums differences along the e–h2 diagonal and right along d–i, with the
				// centre pair counted four times. The smaller sum gives the diagonal the edge
				// follows.
				double left = Dist(g, d) + Dist(d, b) + Dist(k, i) + Dist(i, f) + CenterWeight * Dist(h2, e);
				double right = Dist(c, h2) + Dist(h2, l) + Dist(a, e) + Dist(e, j) + CenterWeight * Dist(d, i);

				if (left < right)
				{
					// Dominant needs one direction 3.6 times weaker: left 10 against right 40
					// qualifies, but against 30 it does not.
					byte how = DominantDirectionThreshold * left < right ? Dominant : Normal;
					if (d != e && d != h2) Mark(blend, w, h, x, y, 1, 1, how);
					if (i != h2 && i != e) Mark(blend, w, h, x + 1, y + 1, -1, -1, how);
				}
				else if (right < left)
				{
					byte how = DominantDirectionThreshold * right < left ? Dominant : Normal;
					if (h2 != d && h2 != i) Mark(blend, w, h, x, y + 1, 1, -1, how);
					if (e != d && e != i) Mark(blend, w, h, x + 1, y, -1, 1, how);
				}
			}
		}
		return blend;
	}

	private static void Mark(byte[] blend, int w, int h, int x, int y, int sx, int sy, byte how)
	{
		if (x < 0 || y < 0 || x >= w || y >= h)
			return;
		ref byte slot = ref blend[(y * w + x) * 4 + CornerIndex(sx, sy)];
		slot = Math.Max(slot, how);
	}

	/// <summary>
	/// The corner slots are 0 top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
	/// </summary>
	private static int CornerIndex(int sx, int sy) => (sx > 0 ? 1 : 0) + (sy > 0 ? 2 : 0);

	private static void ScaleCorner(uint[] s, int w, int h, byte[] blend, uint[] output,
		int x, int y, int k)
	{
		// Everything below works in a frame turned k quarter turns, so (1,1) is always the corner
		// being handled. For example, k 1 maps (1,1) to (-1,1), the bottom-left.
		byte bottomRight = BlendWeight(1, 1);
		if (bottomRight == None)
			return;

		uint b = Pixel(0, -1);
		uint c = Pixel(1, -1);
		uint d = Pixel(-1, 0);
		uint e = Pixel(0, 0);
		uint f = Pixel(1, 0);
		uint g = Pixel(-1, 1);
		uint hh = Pixel(0, 1);
		uint i = Pixel(1, 1);
		// The blend color is whichever side neighbour is closer to e, and ties pick f.
		uint px = Dist(e, f) <= Dist(e, hh) ? f : hh;

		// Rule A: corners that are not part of a line only get a faint blend.
		if (!DoLineBlend())
		{
			Emit(1, 1, 21, 100);
			return;
		}

		// Rules B-E: choose the smoothing pattern from the two line directions.
		double steepness = Dist(f, g), shallowness = Dist(hh, c);
		bool steep = SteepDirectionThreshold * steepness <= shallowness && e != g && d != g;
		bool shallow = SteepDirectionThreshold * shallowness <= steepness && e != c && b != c;
		if (steep && shallow)
		{
			Emit(1, 0, 1, 4);
			Emit(0, 1, 1, 4);
			Emit(1, 1, 5, 6);
		}
		else if (steep)
		{
			Emit(0, 1, 1, 4);
			Emit(1, 1, 3, 4);
		}
		else if (shallow)
		{
			Emit(1, 0, 1, 4);
			Emit(1, 1, 3, 4);
		}
		else
		{
			Emit(1, 1, 1, 2);
		}

		(int, int) Rotate(int dx, int dy)
		{
			for (int step = 0; step < k; ++step)
				(dx, dy) = (-dy, dx);
			return (dx, dy);
		}

		byte BlendWeight(int sx, int sy)
		{
			(int rx, int ry) = Rotate(sx, sy);
			return blend[(y * w + x) * 4 + CornerIndex(rx, ry)];
		}

		uint Pixel(int dx, int dy)
		{
			(int rx, int ry) = Rotate(dx, dy);
			return At(s, w, h, x + rx, y + ry);
		}

		bool DoLineBlend()
		{
			if (bottomRight >= Dominant)
				return true;
			if (BlendWeight(1, -1) != None && !Eq(e, g))
				return false;
			if (BlendWeight(-1, 1) != None && !Eq(e, c))
				return false;
			return Eq(e, i) || !Eq(g, hh) || !Eq(hh, i) || !Eq(i, f) || !Eq(f, c);
		}

		// Blends the chosen color into one of the four output pixels of the source pixel.
		void Emit(int col, int row, int m, int n)
		{
			(int rx, int ry) = Rotate(col * 2 - 1, row * 2 - 1);
			// (r+1)/2 turns -1 or 1 into an output offset of 0 or 1.
			int ox = x * 2 + (rx + 1) / 2, oy = y * 2 + (ry + 1) / 2;
			ref uint o = ref output[oy * w * 2 + ox];
			// Neighbouring corners can write the same output pixel, so blends compound in corner
			// order 0 to 3.
			o = Mix(px, o, m, n);
		}
	}

	private static uint At(uint[] s, int w, int h, int x, int y) =>
		s[Math.Clamp(y, 0, h - 1) * w + Math.Clamp(x, 0, w - 1)];

	/// <summary>
	/// Whether two colors lie within the equality tolerance of each other.
	/// </summary>
	private static bool Eq(uint a, uint b) => Dist(a, b) < EqualColorTolerance;

	private static double Dist(uint p, uint q)
	{
		// Distance is scaled by the lower alpha and adds 255 per unit of alpha difference. Opaque
		// against fully transparent is therefore 255 whatever the colors.
		double pa = (p >> 24) / 255.0, qa = (q >> 24) / 255.0;
		double rgb = Rgb(p, q);
		return pa < qa ? pa * rgb + 255.0 * (qa - pa) : qa * rgb + 255.0 * (pa - qa);
	}

	private static double Rgb(uint p, uint q)
	{
		// The low byte is red and byte 3 is alpha. The uint difference wraps when negative, and
		// the int cast restores the sign.
		double r = (int)((p & 0xFF) - (q & 0xFF));
		double g = (int)(((p >> 8) & 0xFF) - ((q >> 8) & 0xFF));
		double b = (int)(((p >> 16) & 0xFF) - ((q >> 16) & 0xFF));
		// These are the BT.709 luma weights. The two factors are 0.5/(1-0.0722) and
		// 0.5/(1-0.2126), which give Cb and Cr.
		double l = 0.2126 * r + 0.7152 * g + 0.0722 * b;
		double a = 0.5389092476826902 * (b - l);
		double o = 0.63500127000254 * (r - l);
		return Math.Sqrt(l * l + a * a + o * o);
	}

	/// <summary>
	/// Mixes <paramref name="front"/> over <paramref name="back"/> using the ratio
	/// <c>m / n</c>, in straight (non-premultiplied) color: a half weighted result of a
	/// transparent and an opaque color is the opaque color at half its own alpha, which
	/// keeps anti-aliased edges from blending with the transparent pixel's RGB.
	/// </summary>
	private static uint Mix(uint front, uint back, int m, int n)
	{
		// Each weight is alpha times its share, and the result alpha is sum/n. Example: opaque
		// front, m 1, n 2 gives 255/2 = 127.
		int wf = (int)(front >> 24) * m, wb = (int)(back >> 24) * (n - m);
		int sum = wf + wb;
		static uint Channel(uint p, uint q, int wp, int wq, int sum) =>
			(uint)(((long)(p & 0xFF) * wp + (long)(q & 0xFF) * wq) / sum);
		// When both weights are zero the result is transparent black, and no division by zero
		// occurs.
		if (sum == 0)
			return 0;
		return Channel(front, back, wf, wb, sum) |
			(Channel(front >> 8, back >> 8, wf, wb, sum) << 8) |
			(Channel(front >> 16, back >> 16, wf, wb, sum) << 16) |
			((uint)(sum / n) << 24);
	}
}
