namespace PellaDex.Forms.Drawing;

using PellaDex.Render.TrueColor;

/// <summary>3D starfield: random points stream towards the viewer and streak across
/// the window. Advanced by real elapsed time, so the streak speed reads the same at
/// any frame rate. Reseeds on resize.</summary>
public sealed class WarpField
{
    public const float DefaultSpeed = 0.0125f;

    /// <summary>Depth travelled per second.</summary>
    public float Speed { get; set; } = DefaultSpeed;

    private const int Density = 1400;
    // Each star's tint: mostly near-white, with a few pale-blue and pink ones,
    // one blue and one red.
    private static readonly (byte R, byte G, byte B)[] _tints =
    [
        .. Enumerable.Repeat<(byte, byte, byte)>((235, 238, 255), 12),
        .. Enumerable.Repeat<(byte, byte, byte)>((210, 220, 255), 3),
        .. Enumerable.Repeat<(byte, byte, byte)>((255, 200, 205), 3),
        (110, 150, 255),
        (255, 80, 70),
    ];
    private const float  MaxTrail = 5f;
    private const int    MaxStepMs = 100; // a long idle gap is dropped, not seen as one lurch

    private record struct Star(float X, float Y, float Z, (byte R, byte G, byte B) Tint);

    private Star[] _stars = [];
    private int _width, _height;
    private long _last = -1;
    private uint _seed = 0x9E3779B9;

    public void Draw(Canvas canvas, int x, int y, int width, int height, long now, int scale)
    {
        if (width <= 0 || height <= 0) return;
        if (width != _width || height != _height) Reset(width, height);

        // The first frame has no earlier time, so it moves nothing. A gap is clamped to 0..100 ms
        // and converted to seconds: a 16 ms frame gives dt 0.016, and depth then falls by 0.0002
        // at the default speed.
        float dt = _last < 0 ? 0 : Math.Clamp(now - _last, 0, MaxStepMs) / 1000f;
        _last = now;

        // The vanishing point sits at the window's centre.
        float vx = x + width / 2f, vy = y + height / 2f;
        // Focal is half the longer side. At 800x600 the focal is 400, so X/Z of ±1 reaches the
        // side edges and the Y spread of ±0.75 reaches the top and bottom.
        float focal = Math.Max(width, height) / 2f;
        int dot = Math.Max(1, scale);
        for (int i = 0; i < _stars.Length; i++)
        {
            ref Star s = ref _stars[i];
            s.Z -= Speed * dt;
            float sx = vx + s.X / s.Z * focal, sy = vy + s.Y / s.Z * focal;

            // A star is recycled once it has crossed the near clip or left the window.
            if (s.Z <= 0.02f || sx < x - 4 || sx >= x + width + 4 || sy < y - 4 || sy >= y + height + 4)
            {
                s = Spawn(far: true);
                continue;
            }

            // Z here lies in (0.02, 1], so near runs from 0 to just under 1.
            float near = 1f - float.Min(1f, float.Max(0, s.Z)); // 0 fresh .. 1 at the lens
            // A star is its dot and a trail pointing back towards the vanishing point,
            // capped in length; it brightens as it nears.
            float light = 0.35f + 0.65f * near;
            float dx = sx - vx, dy = sy - vy;
            float screenDist = MathF.Sqrt(dx * dx + dy * dy);
            // The trail grows with distance from the centre and closeness, capped at 5 dots.
            float trail = Math.Min(MaxTrail * dot, screenDist * Speed * 0.5f / s.Z);
            float x0, y0;
            // Near the vanishing point the direction is unstable, so the star draws only its dot.
            if (screenDist >= 1)
            {
                x0 = sx - dx / screenDist * trail;
                y0 = sy - dy / screenDist * trail;
            }
            else
            {
                x0 = sx;
                y0 = sy;
            }
            // Stars in the closest fifth of the depth draw at double size.
            int size = s.Z < 0.2f ? dot * 2 : dot;
            Streak(canvas, x0, y0, sx, sy, size, s.Tint, light);
        }
    }

    private void Reset(int width, int height)
    {
        _width = width;
        _height = height;
        // Star count scales with area at 1400 per million pixels, with at least 50: 800x600 gives
        // 672. The long product keeps large windows from overflowing int.
        _stars = new Star[Math.Max(50, (int)((long)width * height * Density / 1_000_000))];
        for (int i = 0; i < _stars.Length; i++) _stars[i] = Spawn(far: false);
    }

    private Star Spawn(bool far)
    {
        // Recycled stars restart on the back plane; the initial burst is spread along
        // the whole depth instead.
        float z = far ? 1f : 0.05f + 0.95f * Next();
        // Spread across the window's aspect, so the cloud fills it on both axes.
        float heightShare = (float)_height / Math.Max(_width, _height);
        float widthShare = (float)_width / Math.Max(_width, _height);
        return new Star((Next() * 2 - 1) * widthShare * z, (Next() * 2 - 1) * heightShare * z, z, _tints[(int)(Next() * _tints.Length) % _tints.Length]);
    }

    private float Next()
    {
        // Xorshift step. A nonzero state never becomes zero, so the sequence never sticks.
        _seed ^= _seed << 13;
        _seed ^= _seed >> 17;
        _seed ^= _seed << 5;
        // The low 24 bits fit a float exactly, which gives a value in [0, 1).
        return (_seed & 0xFFFFFF) / (float)0x1000000;
    }

    /// <summary>Draws a trail from (x0, y0) to the star's dot at (x1, y1) in the star's
    /// tint, fading in towards the head.</summary>
    private static void Streak(Canvas canvas, float x0, float y0, float x1, float y1, int dot, (byte R, byte G, byte B) tint, float light)
    {
        // One square per pixel along the longer axis. A zero-length trail draws only the head.
        int steps = (int)Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
        for (int s = 0; s <= steps; s++)
        {
            float t = steps == 0 ? 1 : (float)s / steps;
            int px = (int)(x0 + (x1 - x0) * t), py = (int)(y0 + (y1 - y0) * t);
            int head = s == steps ? dot : Math.Max(1, dot / 2);
            // Alpha runs from 25% of light at the tail to full at the head. At light 1 that is 63
            // to 255.
            var alpha = (byte)(255f * light * (0.25f + 0.75f * t));
            var color = Color.Rgb(tint.R, tint.G, tint.B, alpha);
            canvas.FillRect(px, py, head, head, color);
        }
    }
}
