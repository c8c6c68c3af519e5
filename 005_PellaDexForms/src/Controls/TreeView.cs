/*
 * Shows a tree of TreeViewItem nodes as an indented, scrollable list with one selectable item.
 * Rows flattens the expanded part of the tree, and measuring, drawing, hit testing and key
 * handling all index into that flat list. A child ScrollBar holds the pixel offset:
 * ArrangeOverride sizes it, and OnRender and RowAt subtract its Value.
 */
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

public sealed class TreeViewItem
{
    public string Header { get; set; } = "";
    public List<TreeViewItem> Items { get; } = [];
    public bool IsExpanded { get; set; }
    public object? Tag { get; set; }
}

public sealed class TreeView : Element
{
    private const int Indent = 10;
    public List<TreeViewItem> Items { get; } = [];
    private readonly ScrollBar _bar;
    private TreeViewItem? _selected;
    public event EventHandler? SelectedItemChanged;

    public TreeView() => _bar = Adopt(new ScrollBar());

    public TreeViewItem? SelectedItem
    {
        get => _selected;
        // The event fires only when Set reports a change.
        set { if (Set(ref _selected, value, nameof(SelectedItem))) SelectedItemChanged?.Invoke(this, EventArgs.Empty); }
    }

    public int? Font { get; set; }
    private int FontIndex => Font ?? Theme.DefaultFont;
    public override System.Collections.Generic.IEnumerable<Element> Children
        => _bar.Visibility == Visibility.Visible ? [_bar] : [];
    public override bool Focusable => true;
    private int RowHeight => Theme.LineHeight(FontIndex) + 2;
    private Rect Inner => Bounds.Deflate(new Thickness(3, 3, _bar.Visibility == Visibility.Visible ? 14 : 3, 3));

    public IReadOnlyList<(TreeViewItem Item, int Depth)> Rows
    {
        // A pre-order walk where children are added one level deeper only under expanded items;
        // the list is rebuilt on every read.
        get { var rows = new List<(TreeViewItem, int)>(); Add(Items, 0); return rows; void Add(IEnumerable<TreeViewItem> items, int depth) { foreach (var item in items) { rows.Add((item, depth)); if (item.IsExpanded) Add(item.Items, depth + 1); } } }
    }

    protected override Size MeasureOverride(Size available)
    {
        Theme.Fonts(FontIndex);
        var rows = Rows;
        // Width is the widest row plus one more indent. For example, depth 1 with a 50-pixel
        // header gives 10+10+50+10 = 80. Height reserves at least three rows plus 6 pixels of
        // padding.
        return new Size((rows.Count == 0 ? 40 : rows.Max(r => r.Depth * Indent + Indent + Theme.Measure(FontIndex, r.Item.Header))) + Indent, Math.Max(3, rows.Count) * RowHeight + 6);
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        // This is the number of rows that fit, at least one. A height of 106 with 20-pixel rows
        // gives 5, so 12 rows give a Maximum of 140 and a Viewport of 100.
        int per = Math.Max(1, (bounds.Height - 6) / RowHeight);
        _bar.Maximum = Math.Max(0, Rows.Count - per) * RowHeight;
        _bar.Viewport = per * RowHeight;
        _bar.SmallStep = RowHeight;
        _bar.Value = _bar.Value;
        _bar.Visibility = _bar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        _bar.Measure(new Size(ScrollBar.Thickness, bounds.Height));
        _bar.Arrange(new Rect(bounds.Right - ScrollBar.Thickness, bounds.Y, ScrollBar.Thickness, bounds.Height));
    }

    protected override void OnRender(DrawContext dc)
    {
        dc.SkinOr(Theme.ListWell, Bounds, Theme.Well, true);
        var inner = Inner;
        dc.PushClip(inner);
        int y = inner.Y - _bar.Value;
        foreach (var (item, depth) in Rows)
        {
            int x = inner.X + 2 + depth * Indent;
            if (ReferenceEquals(item, _selected)) dc.Fill(new Rect(inner.X, y, inner.Width, RowHeight), Theme.Selection);
            if (item.Items.Count > 0) Expander(dc, x, y + RowHeight / 2, item.IsExpanded);
            dc.Text(item.Header, x + 9, y + 1, ReferenceEquals(item, _selected) ? Theme.Text : Theme.DimText, FontIndex);
            y += RowHeight;
        }
        dc.PopClip();
    }

    private void Expander(DrawContext dc, int x, int centerY, bool open)
    {
        for (int i = 0; i < 4; i++)
        {
            // When open, it draws rows 7, 5, 3 and 1 pixels wide, forming a downward triangle;
            // when closed, it draws columns of those lengths, pointing right.
            var pixel = open ? new Rect(x + i, centerY - 2 + i, 7 - i * 2, 1) : new Rect(x + 1 + i, centerY - 3 + i, 1, 7 - i * 2);
            dc.Fill(pixel, Theme.Accent);
        }
    }

    private (TreeViewItem Item, int Depth)? RowAt(int y)
    {
        var inner = Inner;
        int index = (y - inner.Y + _bar.Value) / RowHeight;
        var rows = Rows;
        // The y check matters because integer division rounds toward zero, so a point a few pixels
        // above the content would otherwise map to row 0.
        return y >= inner.Y && index >= 0 && index < rows.Count ? rows[index] : null;
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        if (RowAt(y) is not (var item, var depth)) return;
        int toggle = Inner.X + 2 + depth * Indent;
        // Expander draws in the 9-pixel band starting at the row's indent, so clicks there on a
        // parent toggle it; the row is selected either way.
        if (x >= toggle && x < toggle + 9 && item.Items.Count > 0) item.IsExpanded = !item.IsExpanded;
        SelectedItem = item;
    }

    protected internal override void OnDoubleClick(int x, int y)
    {
        if (RowAt(y) is (var item, _))
        {
            item.IsExpanded = !item.IsExpanded;
            SelectedItem = item;
        }
    }

    protected internal override bool OnWheel(int delta) => _bar.OnWheel(delta);

    protected internal override bool OnKey(FormKey key, bool shift)
    {
        var rows = Rows.Select(r => r.Item).ToList();
        // With nothing selected, index is -1, so Down picks the first row and Up does nothing.
        int index = _selected == null ? -1 : rows.IndexOf(_selected);
        switch (key)
        {
            case FormKey.Up: if (index > 0) { SelectedItem = rows[index - 1]; return true; } break;
            case FormKey.Down: if (index < rows.Count - 1) { SelectedItem = rows[index + 1]; return true; } break;
            case FormKey.Right: if (_selected?.Items is { Count: > 0 }) { _selected.IsExpanded = true; return true; } break;
            // Left collapses any selected item, while Right expands only items that have children.
            case FormKey.Left: if (_selected != null) { _selected.IsExpanded = false; return true; } break;
        }
        return false;
    }
}
