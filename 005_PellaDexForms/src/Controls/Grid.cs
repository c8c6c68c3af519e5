/*
 * Lays out the visible children in a table of row and column tracks sized by pixel, auto and star
 * definitions, and an axis with no definitions gets a single star track. Measure first sizes every
 * child unbounded and resolves the column widths. It then re-measures each child against the width
 * of the columns it spans, so row heights come from the new desired heights. Arrange recomputes
 * both track arrays from the final bounds and the desired sizes left by measure, then places each
 * child at its cell offset across its span.
 */
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
namespace PellaDex.Forms.Controls;

/// <summary>
/// Grid panel: children in <c>GridRow</c>/<c>GridColumn</c> cells, sized by <see cref="GridLength"/>
/// definitions (pixel, star, auto).
/// </summary>
public sealed class Grid : Panel
{
    /// <summary>
    /// Resolved track sizes in pixels, one per definition. After a layout pass each array holds at
    /// least one entry, because Defs never returns an empty list, so the clamps below always have a
    /// valid range.
    /// </summary>
    private int[] _rows = [], _columns = [];
    public IReadOnlyList<GridLength> RowDefinitions { get; set; } = [];
    public IReadOnlyList<GridLength> ColumnDefinitions { get; set; } = [];
    public int RowSpacing { get; set; }
    public int ColumnSpacing { get; set; }

    protected override Size MeasureOverride(Size available)
    {
        var rows = Defs(RowDefinitions); var cols = Defs(ColumnDefinitions);
        // Size.Infinite serves as "unbounded": Sizes sees it and gives star tracks their largest
        // child's need instead of a share of free room.
        foreach (var c in Shown) c.Measure(new Size(Size.Infinite, Size.Infinite));
        // column widths resolved first so wrapping text can be measured against real widths
        _columns = Sizes(cols, available.Width, ColumnSpacing, c => c.GridColumn, c => c.GridColumnSpan, c => c.DesiredSize.Width);
        foreach (var c in Shown)
            c.Measure(new Size(Span(_columns, Math.Clamp(c.GridColumn, 0, _columns.Length - 1), c.GridColumnSpan, ColumnSpacing), Size.Infinite));
        _rows = Sizes(rows, available.Height, RowSpacing, c => c.GridRow, c => c.GridRowSpan, c => c.DesiredSize.Height);
        return new Size(Total(_columns, ColumnSpacing), Total(_rows, RowSpacing));
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        var rows = Defs(RowDefinitions); var cols = Defs(ColumnDefinitions);
        _columns = Sizes(cols, bounds.Width, ColumnSpacing, c => c.GridColumn, c => c.GridColumnSpan, c => c.DesiredSize.Width);
        _rows = Sizes(rows, bounds.Height, RowSpacing, c => c.GridRow, c => c.GridRowSpan, c => c.DesiredSize.Height);
        foreach (var c in Shown)
        {
            // A GridColumn or GridRow outside the defined tracks is clamped to the nearest track
            // instead of being dropped.
            var col = Math.Clamp(c.GridColumn, 0, _columns.Length - 1);
            var row = Math.Clamp(c.GridRow, 0, _rows.Length - 1);
            var x = bounds.X + Offset(_columns, col, ColumnSpacing);
            var y = bounds.Y + Offset(_rows, row, RowSpacing);
            c.Arrange(new Rect(x, y, Span(_columns, col, c.GridColumnSpan, ColumnSpacing), Span(_rows, row, c.GridRowSpan, RowSpacing)));
        }
    }

    private static IReadOnlyList<GridLength> Defs(IReadOnlyList<GridLength> defs) => defs.Count == 0 ? [GridLength.Star] : defs;

    /// <summary>
    /// Pixel tracks take their value and auto tracks take the largest need of the children that sit
    /// only in that track. Children spanning several tracks never feed auto or star sizing. Star
    /// tracks start at 0 and share what is left only when the star values sum to more than zero.
    /// </summary>
    private int[] Sizes(IReadOnlyList<GridLength> defs, int room, int spacing,
        Func<Element, int> index, Func<Element, int> span, Func<Element, int> need)
    {
        var sizes = new int[defs.Count];
        for (var i = 0; i < defs.Count; i++)
            sizes[i] = defs[i].Unit switch
            {
                GridUnit.Pixel => defs[i].Value,
                GridUnit.Auto => Shown.Where(c => Math.Clamp(index(c), 0, defs.Count - 1) == i && span(c) == 1)
                                      .Select(need).DefaultIfEmpty(0).Max(),
                _ => 0,
            };
        var totalStar = defs.Where(d => d.Unit == GridUnit.Star).Sum(d => d.Value);
        if (totalStar > 0)
        {
            // Worked example: room 100, spacing 5, definitions [Pixel 20, Star 1, Star 2] give
            // free = 100 - 20 - 10 = 70. The stars get 70*1/3 = 23 and 70*2/3 = 46, and the
            // remainder of 1 goes to the last star, which becomes 47.
            var free = room >= Size.Infinite ? 0 : Math.Max(0, room - sizes.Sum() - spacing * Math.Max(0, defs.Count - 1));
            var given = 0; var lastStar = -1;
            for (var i = 0; i < defs.Count; i++)
                if (defs[i].Unit == GridUnit.Star)
                {
                    sizes[i] = room >= Size.Infinite
                        ? Shown.Where(c => Math.Clamp(index(c), 0, defs.Count - 1) == i && span(c) == 1).Select(need).DefaultIfEmpty(0).Max()
                        : free * defs[i].Value / totalStar;
                    given += sizes[i]; lastStar = i;
                }
            if (room < Size.Infinite && lastStar >= 0) sizes[lastStar] += free - given;   // rounding remainder to the last star
        }
        return sizes;
    }

    /// <summary>
    /// Sum of the preceding tracks plus one gap per track, so sizes [20,23,47] with spacing 5 put
    /// index 2 at 43 + 10 = 53.
    /// </summary>
    private static int Offset(int[] sizes, int index, int spacing) => sizes.Take(index).Sum() + index * spacing;

    private static int Span(int[] sizes, int index, int span, int spacing)
    {
        // A span of zero or less counts as 1, and a span running past the last track is cut off at
        // the grid's edge.
        var end = Math.Min(sizes.Length, index + Math.Max(1, span));
        return sizes[index..end].Sum() + (end - index - 1) * spacing;
    }

    private static int Total(int[] sizes, int spacing) => sizes.Sum() + Math.Max(0, sizes.Length - 1) * spacing;
}
