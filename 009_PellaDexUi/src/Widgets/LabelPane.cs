using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// A line of text whose color follows its enabled, highlighted and marked state.
/// </summary>
public sealed class LabelPane(ViewNode node, int left, int top, LabelDetails details) : Pane(node, left, top)
{
    public LabelDetails Details { get; } = details;

    /// <summary>The text to show; when unset, the string at Details.Text.</summary>
    public string? Text { get; set; }

    /// <summary>Draws the text in the highlight color.</summary>
    public bool Highlighted { get; set; }

    /// <summary>Draws the text in the marked color.</summary>
    public bool Marked { get; set; }

    /// <summary>
    /// Overrides the style's color when set.
    /// </summary>
    public byte? Color { get; set; }

    protected override void Draw(Framebuffer target)
    {
        TextStyle style = Details.Style;
        BitmapText font = Assets.Fonts.ForIndex(style.Font);
        // Only null falls back to Details.Text; an empty Text shows nothing.
        string text = Text ?? Assets.Strings.Get(Details.Text);
        // Disabled wins over highlighted, which wins over marked. Color overrides the style only
        // when none of the three applies.
        byte color = (Enabled, Highlighted, Marked) switch
        {
            (false, _, _) => (byte)FontColor.DisabledText,
            (_, true, _) => (byte)FontColor.HighlightedText,
            (_, _, true) => (byte)FontColor.Marked,
            _ => Color ?? (byte)style.Color,
        };
        // The anchors come from TextPlacement.
        int x = TextPlacement.AnchorX(style.Align, Left, Width);
        // The baseline is measured from the bottom edge.
        int y = TextPlacement.Baseline(font, style.Style, Top + Height);
        font.Draw(target, text, x, y, style.Style, style.Align, color, (byte)style.ShadowColor);
    }
}

/// <summary>A vertical or horizontal list of rows.</summary>
public sealed class ListBoxPane : Pane
{
    /// <summary>
    /// Kept in SortCode order: Add inserts in place and SortBy reorders.
    /// </summary>
    private readonly List<ListRow> _rows = [];
    /// <summary>
    /// Set by a left press and cleared on release. A double press is held until release so
    /// activation happens then.
    /// </summary>
    private bool _held, _double;

    public ListBoxPane(ViewNode node, int left, int top, ListBoxDetails details) : base(node, left, top)
    {
        Details = details;
    }

    public ListBoxDetails Details { get; }
    public IReadOnlyList<ListRow> Rows => _rows;
    public ListRow? Selected { get; private set; }
    public int Scroll { get; private set; }
    /// <summary>
    /// The last sort code applied.
    /// </summary>
    public int SortCode { get; private set; }
    public bool Horizontal => Details.Vertical == 0;
    /// <summary>
    /// Sums widths for a horizontal list and heights for a vertical one.
    /// </summary>
    public int ContentHeight => _rows.Sum(Extent);
    private int View => Horizontal ? Width : Height;
    public bool Scrollable => ContentHeight > View;
    /// <summary>
    /// Runs from 0 to 1 after clamping. It divides only when scrollable, so the divisor is
    /// positive.
    /// </summary>
    public double Fraction => Scrollable ? (double)Scroll / (ContentHeight - View) : 0;

    private int Extent(ListRow row) => Horizontal ? row.Width : row.Height;

    public void Clear()
    {
        _rows.Clear();
        Selected = null;
        Scroll = 0;
    }

    /// <summary>Inserts at the row's sort position.</summary>
    public void Add(ListRow row)
    {
        // Inserts before the first row that sorts strictly after the new one. Rows that compare
        // equal keep their insertion order.
        int at = _rows.FindIndex(r => r.Compare(row, SortCode) > 0);
        _rows.Insert(at < 0 ? _rows.Count : at, row);
        ClampScroll();
    }

    /// <summary>Re-sorts the rows in place by a sort code.</summary>
    public void SortBy(int code)
    {
        // Stored so later Add calls insert in the same order.
        SortCode = code;
        ListRow[] ordered = [.. _rows];
        MsvcSort.Sort(ordered.AsSpan(), (a, b) => a.Compare(b, code));
        _rows.Clear();
        _rows.AddRange(ordered);
    }

    public void Select(ListRow row) => Selected = row;

    /// <summary>
    /// Scrolls to a fraction of the content, snapping to whole rows unless Flag89 is set,
    /// and returns the resulting fraction.
    /// </summary>
    public double SetFraction(double fraction)
    {
        Scroll = (int)((ContentHeight - View) * fraction);
        if (Details.Flag89 == 0 && _rows.Count > 0)
        {
            int cell = Extent(_rows[0]);
            // Rounds to the nearest multiple of the first row's extent; with 14-pixel rows, 20
            // becomes 14 and 22 becomes 28. Other rows are taken to share that size.
            Scroll = cell * (int)((double)Scroll / cell + 0.5);
        }
        // Rounding up can pass the end, so clamping comes after snapping.
        ClampScroll();
        return Fraction;
    }

    /// <summary>Scrolls by one row per step.</summary>
    public void Step(int direction) { Scroll += direction * (_rows.Count > 0 ? Extent(_rows[0]) : 14); ClampScroll(); }

    /// <summary>
    /// When the content fits the view, the upper bound is 0 and scrolling stays at 0.
    /// </summary>
    private void ClampScroll() => Scroll = Math.Clamp(Scroll, 0, Math.Max(0, ContentHeight - View));

    /// <summary>The row under a point.</summary>
    private ListRow? RowAt(int x, int y)
    {
        int position = (Horizontal ? x : y);
        int start = (Horizontal ? Left : Top) - Scroll;
        foreach (ListRow row in _rows)
        {
            if (position >= start && position < start + Extent(row))
            {
                return row;
            }
            start += Extent(row);
        }
        return null;
    }

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        // A right click does not take the selection.
        if (Window?.RightButton == true)
        {
            return;
        }
        _held = true;
        _double = clicks >= 2;
        SelectAt(x, y);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        // Dragging with the button held moves the selection.
        if (_held && Inside(x, y))
        {
            SelectAt(x, y);
        }
    }

    protected internal override void MouseUp(int x, int y)
    {
        // Activation uses the row under the release, which may differ from the pressed row. It
        // posts that row's index in sort order.
        if (_held && _double && Inside(x, y) && RowAt(x, y) is { } row)
        {
            Post(Details.ActivateMessage, _rows.IndexOf(row));
        }
        _held = false;
        _double = false;
    }

    private void SelectAt(int x, int y)
    {
        // SelectMessage is posted only when the selection changes; clicking the selected row again
        // posts nothing.
        if (RowAt(x, y) is { } row && !ReferenceEquals(row, Selected))
        {
            Selected = row;
            Post(Details.SelectMessage, _rows.IndexOf(row));
        }
    }

    /// <summary>The rows showing at the current scroll, with where each starts.</summary>
    public IEnumerable<(ListRow Row, int X, int Y)> VisibleRows()
    {
        int start = (Horizontal ? Left : Top) - Scroll, low = Horizontal ? Left : Top;
        foreach (ListRow row in _rows)
        {
            if (start + Extent(row) > low && start < low + View)
            {
                yield return Horizontal ? (row, start, Top) : (row, Left, start);
            }
            start += Extent(row);
        }
    }

    protected override void Draw(Framebuffer target)
    {
        int start = (Horizontal ? Left : Top) - Scroll;
        int low = Horizontal ? Left : Top;
        foreach (ListRow row in _rows)
        {
            // Rows partly inside the view are drawn too.
            if (start + Extent(row) > low && start < low + View)
            {
                bool selected = ReferenceEquals(row, Selected);
                int x = Horizontal ? start : Left, y = Horizontal ? Top : start;
                // How much wider a vertical list is than its original layout.
                row.Grown = !Horizontal && Original is { } original ? Math.Max(0, Width - original.Item3) : 0;
                row.Draw(target, Assets, x, y, Width, selected);
            }
            start += Extent(row);
        }
    }
}

/// <summary>A row of a list box.</summary>
public abstract class ListRow
{
    public virtual int Height => 14;
    /// <summary>
    /// In a horizontal list, rows left at this width take no space and RowAt never finds them.
    /// </summary>
    public virtual int Width => 0;

    /// <summary>What a row that reflows its text grows by, given to it before drawing.</summary>
    public int Grown { get; internal set; }

    public abstract void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected);

    /// <summary>Compares two rows by a sort code.</summary>
    public abstract int Compare(ListRow other, int sortCode);
}
