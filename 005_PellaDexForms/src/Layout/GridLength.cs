using System.Globalization;
using System.Linq;

namespace PellaDex.Forms.Layout;

/// <summary>A column or row definition: a fixed width, an equal share of what is
/// left, or as wide as its content wants. The grammar is WPF's ("Auto", "*",
/// "2*", "3").</summary>
public readonly record struct GridLength(int Value, GridUnit Unit)
{
    public static GridLength Auto { get; } = new(0, GridUnit.Auto);
    public static GridLength Star { get; } = new(1, GridUnit.Star);

    public static bool TryParse(string text, out GridLength length)
    {
        text = text.Trim();
        length = Star;
        if (text.Equals("Auto", StringComparison.OrdinalIgnoreCase)) { length = Auto; return true; }
        if (text.EndsWith('*'))
        {
            string count = text[..^1];
            // "*" is 1 share and "2*" is 2. "0*", "-2*" and "x*" fail, because the count must be
            // plain digits and above zero.
            length = new GridLength(count.Length == 0 ? 1 : int.TryParse(count, NumberStyles.None,
                CultureInfo.InvariantCulture, out int parsed) ? parsed : -1, GridUnit.Star);
            return length.Value > 0;
        }
        length = new GridLength(int.TryParse(text, NumberStyles.None,
            CultureInfo.InvariantCulture, out int pixels) ? pixels : -1, GridUnit.Pixel);
        // "0" is accepted as a fixed zero width. A star count must be positive.
        return length.Value >= 0;
    }

    public static IReadOnlyList<GridLength> ParseList(string text)
        => [.. text.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
               .Select(t => TryParse(t, out var g) ? g : Star)];
}
