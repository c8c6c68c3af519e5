namespace PellaDex.Forms.Layout;

/// <summary>Axis-aligned integer rectangle in unscaled UI units (top-left origin).</summary>
public readonly record struct Rect(int X, int Y, int Width, int Height)
{
    /// <summary>X + Width, exclusive.</summary>
    public int Right => X + Width;
    /// <summary>Y + Height, exclusive.</summary>
    public int Bottom => Y + Height;

    /// <summary>
    /// Half-open: the Right and Bottom edges lie outside, so a zero-width or zero-height rectangle
    /// contains no point.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && y >= Y && x < Right && y < Bottom;

    /// <summary>Shrinks on all sides by a thickness (clamped to zero).</summary>
    public Rect Deflate(Thickness t) => new(
        X + t.Left, Y + t.Top,
        System.Math.Max(0, Width - t.Horizontal),
        System.Math.Max(0, Height - t.Vertical));
}

/// <summary>Integer size in unscaled UI units.</summary>
public readonly record struct Size(int Width, int Height)
{
    /// <summary>Sentinel for unbounded sizing: int.MaxValue / 4, so adding a few of them cannot overflow.</summary>
    public const int Infinite = int.MaxValue / 4;

    /// <summary>Shrinks by a thickness (clamped to zero).</summary>
    public Size Deflate(Thickness t) => new(
        System.Math.Max(0, Width - t.Horizontal),
        System.Math.Max(0, Height - t.Vertical));

    /// <summary>Grows by a thickness.</summary>
    public Size Inflate(Thickness t) => new(Width + t.Horizontal, Height + t.Vertical);
}

/// <summary>Padding: left, top, right, bottom.</summary>
public readonly record struct Thickness(int Left, int Top, int Right, int Bottom)
{
    /// <summary>All sides equal.</summary>
    public Thickness(int all) : this(all, all, all, all) { }

    /// <summary>Left + Right, for width subtraction.</summary>
    public int Horizontal => Left + Right;
    /// <summary>Top + Bottom, for height subtraction.</summary>
    public int Vertical => Top + Bottom;

    /// <summary>Parses the attribute form: one number (all sides), two (horizontal, vertical), or four (left, top, right, bottom). False on any malformed input.</summary>
    public static bool TryParse(string text, out Thickness thickness)
    {
        // Set before any early return, so a failed parse leaves the zero thickness.
        thickness = default;
        // Entries are trimmed, so "4, 2" parses. An empty string gives one empty entry, which
        // fails below.
        var parts = text.Split(',', System.StringSplitOptions.TrimEntries);
        var values = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out values[i]))
                return false;
        // Two values mirror across: "4,2" gives left 4, top 2, right 4, bottom 2. Three values, or
        // more than four, fall to default and the return reports false.
        thickness = values.Length switch
        {
            1 => new Thickness(values[0]),
            2 => new Thickness(values[0], values[1], values[0], values[1]),
            4 => new Thickness(values[0], values[1], values[2], values[3]),
            _ => default,
        };
        return values.Length is 1 or 2 or 4;
    }
}
