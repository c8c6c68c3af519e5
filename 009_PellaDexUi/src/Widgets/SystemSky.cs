using System.Collections.Generic;
using PellaDex.Data.Art;

namespace PellaDex.Ui.Widgets;

/// <summary>The backdrop behind a star system: a sky of stars and, sometimes, a nebula, generated from the *system's name*, so
/// each one is recognizable again whenever its name comes up. Generated rather than stored, then printed into the given palette.</summary>
public static class SystemSky
{
    /// <summary>FNV-1a: a name is a sky, the same sky every time it is shown.</summary>
    public static uint Seed(string name)
    {
        uint hash = 2166136261;
        foreach (char c in name)
        {
            // This hashes UTF-16 code units rather than encoded bytes. The uint product wraps.
            hash = (hash ^ c) * 16777619;
        }
        // A zero hash becomes 1, so Seed never returns 0. An empty name keeps the offset basis and
        // always gets the same sky.
        return hash == 0 ? 1U : hash;
    }

    public static byte[] Paint(uint seed, int width, int height, Palette palette)
    {
        return Quantize(PaintLight(seed, width, height, 0.55f, 1f), width, height, palette);
    }

    /// <summary>The uncolored sky: stars and nebulae as light, before any palette is applied - so they can be painted once and
    /// printed through many palettes. <c>nebulaShare</c> is the chance that the sky has a nebula at all.</summary>
    internal static float[] PaintLight(uint seed, int width, int height, float nebulaShare, float light)
    {
        // Light accumulates unclamped and may exceed 1. Quantize clamps it per channel.
        float[] rgb = new float[width * height * 3];
        Rng rng = new Rng(seed);

        // Sizes are measured against this scale, so the sky looks the same at any resolution. A board of 270 pixels is unity.
        float scale = System.Math.Max(1f, System.Math.Min(width, height) / 270f);
        // Every sky draws this number, nebula or not, and the nebula's draws come before the
        // stars'. Reordering or adding a draw anywhere changes every existing name's sky.
        if (rng.Next() < nebulaShare)
        {
            // Rng is a struct, so it goes by ref. Passed by value, the stars would replay the
            // nebula's draws.
            Nebula(rgb, width, height, ref rng, scale);
        }
        Stars(rgb, width, height, ref rng, scale);

        if (light != 1f)
        {
            for (int i = 0; i < rgb.Length; i++)
            {
                rgb[i] *= light;
            }
        }
        return rgb;
    }

    /// <summary>One or two colors poured through a softened pattern, in stops long and scattered enough for the eye to find a
    /// shape in them - a pinch, a tendril, somewhere for the stars to lean against.</summary>
    private static void Nebula(float[] rgb, int width, int height, ref Rng rng, float scale)
    {
        (float R, float G, float B)[] hues =
        {
            (0.55f, 0.15f, 0.65f), (0.15f, 0.35f, 0.75f), (0.75f, 0.20f, 0.25f),
            (0.10f, 0.55f, 0.55f), (0.70f, 0.45f, 0.15f), (0.35f, 0.15f, 0.70f),
        };
        var hue = hues[rng.Int(hues.Length)];
        var other = hues[rng.Int(hues.Length)];
        uint noise = rng.UInt();
        uint grain = rng.UInt();

        // Scaled rather than a divisor of the board: a fixed divisor changes with the resolution, so a big window would get a
        // blobbier nebula out of the same seed than a board would.
        float size = (120f + rng.Next() * 120f) * scale;
        float share = 0.35f + rng.Next() * 0.35f;
        float clip = 0.42f + rng.Next() * 0.12f;

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Where the mask is zero the pixel gets no nebula, and the two finer fields are
                // never sampled.
                float w = System.Math.Clamp((Fbm(noise, x / size, y / size, 5) - clip) * 2.6f, 0, 1);
                if (w <= 0)
                {
                    continue;
                }
                float inner = System.Math.Clamp((Fbm(grain, x / (size * 0.5f), y / (size * 0.5f), 4) - 0.45f) * 3f, 0, 1);
                // XOR with a constant gives a second field from the same grain seed.
                float mix = Fbm(grain ^ 0x9E3779B9, x / (size * 1.5f), y / (size * 1.5f), 3);
                // Squaring the mask softens the nebula's edge.
                float light = w * w * share * (1 - 0.7f * inner);
                int index = (y * width + x) * 3;
                rgb[index] += light * (hue.R * (1 - mix) + other.R * mix);
                rgb[index + 1] += light * (hue.G * (1 - mix) + other.G * mix);
                rgb[index + 2] += light * (hue.B * (1 - mix) + other.B * mix);
            }
        }
    }

    private static void Stars(float[] rgb, int width, int height, ref Rng rng, float scale)
    {
        // The colors of a sky: mostly white, a little blue for the hot and a little warm for the cool.
        (float R, float G, float B)[] tints =
        {
            (1, 1, 1), (1, 1, 1), (0.85f, 0.9f, 1), (0.75f, 0.82f, 1), (1, 0.95f, 0.8f), (1, 0.8f, 0.6f), (1, 0.6f, 0.55f),
        };
        int area = width * height;

        // The small stars keep a fixed density per pixel; the near ones are counted against the reference scale, so a bigger
        // render shows them bigger rather than more of them.
        for (int n = area / 70; n > 0; n--)
        {                                                                                               // faint points, scattered
            // Dot drops any point outside the board.
            Dot(rgb, width, height, rng.Int(width), rng.Int(height), 0.08f + (rng.Next() * 0.25f), tints[rng.Int(tints.Length)]);
        }
        for (int n = area / 1500; n > 0; n--)
        {                                                                                               // a few brighter ones
            Dot(rgb, width, height, rng.Int(width), rng.Int(height), 0.5f + (rng.Next() * 0.5f), tints[rng.Int(tints.Length)]);
        }
        // For 270x270 at scale 1 this gives 72900/40000 + 2 = 3. At 540x540, scale 2 keeps it at
        // 291600/160000 + 2 = 3. There are always at least two.
        for (int n = (int)(area / (40_000f * scale * scale)) + 2; n > 0; n--)
        {                                                                                               // and some up close enough to be something, at any board
            int x = rng.Int(width), y = rng.Int(height);
            (float R, float G, float B) tint = tints[rng.Int(tints.Length)];
            float radius = (1.5f + (rng.Next() * 2.5f)) * scale;                                        // its halo, and the rays out from it
            Glow(rgb, width, height, x, y, radius, 0.9f, tint);
            // Rays reach three radii and fade linearly. At radius 2, k = 6, so light runs from
            // 0.43 at r = 1 down to 0.07 at r = 6.
            for (int k = (int)(radius * 3), r = 1; r <= k; r++)
            {
                float light = 0.5f * (1 - (((float)r) / (k + 1)));
                Dot(rgb, width, height, x + r, y, light, tint);
                Dot(rgb, width, height, x - r, y, light, tint);
                Dot(rgb, width, height, x, y + r, light, tint);
                Dot(rgb, width, height, x, y - r, light, tint);
            }
        }
    }

    private static void Dot(float[] rgb, int width, int height, int x, int y, float light, (float R, float G, float B) tint)
    {
        if (x < 0 || y < 0 || x >= width || y >= height)
        {
            return;
        }
        int index = (y * width + x) * 3;
        rgb[index] += light * tint.R;
        rgb[index + 1] += light * tint.G;
        rgb[index + 2] += light * tint.B;
    }

    private static void Glow(float[] rgb, int width, int height, int cx, int cy, float radius, float light, (float R, float G, float B) tint)
    {
        // At 2.5 radii the falloff is exp(-8.75), about 0.0002, so nothing visible is cut.
        int reach = (int)(radius * 2.5f) + 1;
        for (int dy = -reach; dy <= reach; dy++)
        {
            for (int dx = -reach; dx <= reach; dx++)
            {
                // This is the distance in radii, not its square. The exponent squares it.
                float r2 = System.MathF.Sqrt(dx * dx + dy * dy) / radius;
                Dot(rgb, width, height, cx + dx, cy + dy, light * System.MathF.Exp(-r2 * r2 * 1.4f), tint);
            }
        }
    }

    private static readonly int[] _bayer = { 0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5 };

    /// <summary>Prints the painted light into the palette, one index per pixel.</summary>
    internal static byte[] Quantize(float[] rgb, int width, int height, Palette palette)
    {
        Dictionary<int, byte> matches = new Dictionary<int, byte>();
        byte[] pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int p = y * width + x;

                // An ordered 4x4 dither, spread over about a level and a half of the five-bit channels either way, so dark
                // gradients don't break into bands.
                float floor = _bayer[((y & 3) * 4) + (x & 3)] / 16f;
                // Offsets run from about -11.3 to +11.2 on the 0-255 scale. That is roughly 1.4
                // steps of 8 either way, centred near zero.
                float offset = (floor - 0.47f) * 24;
                static int Channel(float v, float o) => System.Math.Clamp((int)((v * 255) + o), 0, 255) >> 3;

                // This makes a 15-bit key, so the cache never holds more than 32768 shades.
                int quantized = (Channel(rgb[p * 3], offset) << 10)
                    | (Channel(rgb[(p * 3) + 1], offset) << 5)
                    | Channel(rgb[(p * 3) + 2], offset);
                if (!matches.TryGetValue(quantized, out byte index))
                {                                                                                       // once per shade, not per pixel
                    // The search uses the bucket's low edge, 0 to 248 per channel, so every pixel
                    // in a bucket gets the same index.
                    matches[quantized] = index = Nearest(palette, (quantized >> 10) << 3, ((quantized >> 5) & 31) << 3, (quantized & 31) << 3);
                }
                pixels[p] = index;
            }
        }
        return pixels;
    }

    private static byte Nearest(Palette palette, int r, int g, int b)
    {
        int best = 0, bestDistance = int.MaxValue;
        for (int i = 0; i < palette.Colors.Count; i++)
        {
            // Entry 1 is never chosen. An empty palette yields 0.
            if (i == 1)
            {
                continue;
            }
            var c = palette.Colors[i];

            // Green weighs most, so the luminance stays honest, but not as much as the eye's own weighting would give it.
            int distance = ((c.R - r) * (c.R - r) * 3) + ((c.G - g) * (c.G - g) * 4) + ((c.B - b) * (c.B - b) * 2);
            // Strict less-than sends ties to the lower index.
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = i;
            }
        }
        return (byte)best;
    }

    private static float Fbm(uint seed, float x, float y, int octaves)
    {
        // The pattern is domain-warped before it is summed: fBm is too even, a puffball, and warping it bends it into a ribbon,
        // and the rotation each octave lays over the coordinates stops the axes' own grid being the strongest shape in the
        // picture.
        float warpX = (Value(seed ^ 0x51ED27, (x * 0.7f) + 3.1f, (y * 0.7f) + 7.7f) - 0.5f) * 0.9f;
        float warpY = (Value(seed ^ 0xA341316C, (x * 0.7f) + 11.3f, (y * 0.7f) + 1.9f) - 0.5f) * 0.9f;
        x += warpX;
        y += warpY;

        float sum = 0, norm = 0, amplitude = 1;
        for (int n = 0; n < octaves; n++)
        {
            float turn = 0.6f + n;                                                                      // any angle but 0 or 90 - those are the axes themselves
            float cos = System.MathF.Cos(turn), sin = System.MathF.Sin(turn);
            float px = x * cos - y * sin + n * 17.31f;                                                  // and apart, so one octave's grid can't be the next one's
            float py = x * sin + y * cos + n * 5.73f;
            // Each octave gets its own lattice. The uint sum wraps.
            sum += amplitude * Value(seed + (uint)(n * 7919), px, py);
            norm += amplitude;
            // A factor of 2.03 rather than 2 keeps successive octave lattices from lining up.
            x *= 2.03f;
            y *= 2.03f;
            amplitude *= 0.5f;
        }
        // Value lies in [0, 1), so dividing by the weight total (1.9375 for five octaves) keeps
        // the sum there too.
        return sum / norm;
    }

    private static float Value(uint seed, float x, float y)
    {
        int xi = (int)System.MathF.Floor(x), yi = (int)System.MathF.Floor(y);
        float tx = x - xi, ty = y - yi;
        // Smoothstep gives zero slope at lattice points, so cell edges don't crease.
        float sx = tx * tx * (3 - 2 * tx), sy = ty * ty * (3 - 2 * ty);

        float c00 = Corner(seed, xi, yi), c10 = Corner(seed, xi + 1, yi);
        float c01 = Corner(seed, xi, yi + 1), c11 = Corner(seed, xi + 1, yi + 1);
        return c00 + ((c10 - c00) * sx) + (((c01 + ((c11 - c01) * sx)) - (c00 + ((c10 - c00) * sx))) * sy);
    }

    private static float Corner(uint seed, int x, int y)
    {
        // The int products wrap, since checked arithmetic is off by default.
        int h = (int)seed ^ (x * 374761393) ^ (y * 668265263);
        h = (h ^ (h >>> 13)) * 1274126177;
        // The logical shifts keep the sign bit from smearing. Dividing by 2^32 gives [0, 1).
        return ((uint)(h ^ (h >>> 16))) / 4294967296f;
    }

    /// <summary>A 32-bit xorshift: nothing in it depends on the framework, so the sky is the same on every machine that runs it.</summary>
    private struct Rng
    {
        private uint _state;

        public Rng(uint seed)
        {
            _state = seed == 0 ? 1 : seed;                                                              // zero is the one state xorshift never leaves
        }

        public uint UInt()
        {
            _state ^= _state << 13;
            _state ^= _state >> 17;
            _state ^= _state << 5;
            return _state;
        }

        /// <summary>
        /// Only 24 bits are kept, which a float holds exactly, so the result lies in [0, 1).
        /// </summary>
        public float Next() => (UInt() & 0xFFFFFF) / 16777216f;

        /// <summary>
        /// A bound of zero or less returns 0 without advancing the state.
        /// </summary>
        public int Int(int below) => below > 0 ? (int)(UInt() % (uint)below) : 0;
    }
}
