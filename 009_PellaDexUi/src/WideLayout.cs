using System.Collections.Generic;

namespace PellaDex.Ui;

/// <summary>The columns a wide pane keeps as they draw and the ones that stretch, measured
/// from its left edge: a pane keeps its left and right ends and stretches its runs.</summary>
/// <param name="Spans">The stretching runs as column ranges from the left edge.</param>
/// <param name="Tiled">The repeated copies of a part, each from its left column.</param>
/// <param name="RowSpans">The stretching runs as row ranges from the top edge, when the
/// part stretches both ways; the rows then split the height's extra as
/// <see cref="Spans"/> splits the width's. Null keeps the rows as drawn.</param>
/// <param name="WidthStep">The amount added per stretch, and its multiple.</param>
/// <param name="RepeatRows">Whether the rows repeat as a band instead of stretching once.</param>
/// <param name="SmoothColumns">Columns to resample in full rather than holding at their
/// source cell.</param>
public sealed record WideLayout(
    IReadOnlyList<(int Column, int Span)> Spans,
    IReadOnlyList<(int Column, int Start, int Width)> Tiled,
    IReadOnlyList<(int Row, int Span)>? RowSpans = null,
    int WidthStep = 2,
    bool RepeatRows = false,
    IReadOnlyList<(int Column, int Width)>? SmoothColumns = null,
    IReadOnlyDictionary<int, IReadOnlyList<(int Row, int Span)>>? PaneRows = null)
{
    /// <summary>A layout stretching one run.</summary>
    public WideLayout(int column, int span)
        : this([(column, span)], [], null) { }

    /// <summary>The stretching runs as row ranges from the top edge (empty: none).</summary>
    public IReadOnlyList<(int Row, int Span)> Rows => RowSpans ?? [];

    /// <summary>Each run's share of a draw's added width, split so the shares sum to the
    /// added width and the last absorbs the remainder.</summary>
    public int[] Shares(int extra) => Split(extra, Spans.Count);

    /// <summary>Each row run's share of a draw's added height, split like the widths'.</summary>
    public int[] RowShares(int extra) => Split(extra, Rows.Count);

    /// <summary>
    /// Splits extra into count equal parts and gives the remainder to the last part, so the parts
    /// always sum to extra. Example: 7 over 3 runs gives 2, 2, 3. A count of zero returns an empty
    /// array.
    /// </summary>
    private static int[] Split(int extra, int count)
    {
        var shares = new int[count];
        for (int index = 0; index < count; index++)
            shares[index] = extra / count;
        // This guard keeps a zero count from dividing by zero. Division truncates toward zero, so
        // -7 over 3 gives -2, -2, -3.
        if (count > 0)
            shares[^1] += extra - extra / count * count;
        return shares;
    }

    /// <summary>Where one run of the source lands and the width it gains: the preceding
    /// runs' shares are added before the run sits.</summary>
    public (int Left, int Width) For(int left, int width, int extra) => Place(Spans, Shares(extra), left, width);

    /// <summary>Where one row of the source lands and the height it gains.</summary>
    public (int Left, int Width) ForRows(int top, int height, int extra) => Place(Rows, RowShares(extra), top, height);

    /// <summary>
    /// The result is a shift and a gain, not an absolute position. Left is the sum of the shares of
    /// runs ending at or before start. Width is the sum of the shares of runs that overlap [start,
    /// start + length). Runs wholly to the right add nothing.
    /// </summary>
    private static (int Left, int Width) Place(IReadOnlyList<(int Column, int Span)> spans, int[] shares,
        int start, int length)
    {
        int offset = 0, drawn = 0;
        for (int run = 0; run < spans.Count; run++)
        {
            var (column, span) = spans[run];
            // Example: runs (10,4) and (30,4) with shares 3 and 3. Start 20 with length 5 gives
            // (3, 0). Start 30 gives (3, 3).
            if (column + span <= start)
                offset += shares[run];
            else if (column < start + length)
                drawn += shares[run];
        }
        return (offset, drawn);
    }

    /// <summary>The pieces the layout cuts a size into, in source order: each run's lead and
    /// its stretched width, then the trailing piece — run bounds measured from the section's
    /// left edge, pieces from the destination's.</summary>
    internal static List<(int Source, int Span, int Destination, int Size)> Pieces(
        IReadOnlyList<(int Column, int Span)> spans, int[] shares, int size)
    {
        // Runs must be in ascending column order and must not overlap. Otherwise a lead piece gets
        // a negative width.
        var pieces = new List<(int Source, int Span, int Destination, int Size)>();
        int source = 0, destination = 0;
        for (int run = 0; run < spans.Count; run++)
        {
            var (column, span) = spans[run];
            pieces.Add((source, column - source, source + destination, column - source));
            // destination holds only the earlier runs' shares at this point, so the run lands
            // shifted by exactly those.
            pieces.Add((column, span, column + destination, span + shares[run]));
            int end = column + span;
            destination += shares[run];
            source = end;
        }
        // Example: size 20, run (5,4) with share 6 gives (0,5,0,5), (5,4,5,10) and (9,11,15,11).
        // The pieces cover 26 columns, which is 20 plus 6.
        pieces.Add((source, size - source, source + destination, size - source));
        return pieces;
    }
}
