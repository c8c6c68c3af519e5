/*
 * Shows the inherited items as fixed-height rows inside a scrolling well. The scroll bar is an
 * adopted child whose range is measured in pixels, and it is exposed through Children only while
 * it is visible. Mouse, wheel and key input change SelectedIndex or the bar's Value, and rendering
 * reads both back.
 */
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;
namespace PellaDex.Forms.Controls;

/// <summary>List box — a well with selectable, console-styled rows: wheel scroll, arrow
/// keys, double-click / Enter to activate.</summary>
public class ListBox : ItemsControl
{
    public int? Font { get; set; }
    public bool FollowLast { get; set; }

    public ListBox() => _bar = Adopt(new ScrollBar());

    public event EventHandler? ItemActivated;

    protected int FontIndex => Font ?? Theme.DefaultFont;
    /// <summary>
    /// All rows share one height: the font line plus 2, raised to the toggle light's height plus 1
    /// when any item is a ToggleItem. IndexAt and the key scrolling rely on this uniform height
    /// when they divide by it.
    /// </summary>
    protected int RowHeight => Math.Max(Theme.LineHeight(FontIndex) + 2, Items.Any(i => i is ToggleItem) ? Light.Item2 + 1 : 0);
    // size of the toggle light frames
    private (int, int) Light => Theme.LightOn is { } image ? (image.Width, image.Height) : (0, 0);
    private int TextIndent(object item) => item is ToggleItem && Light.Item1 > 0 ? Light.Item1 + 4 : 0;
    private readonly ScrollBar _bar;

    public override bool Focusable => true;
    public override IEnumerable<Element> Children => _bar.Visibility != Visibility.Visible ? [] : [_bar];

    /// <summary>
    /// Content area inside the 3-pixel well rim, with 14 pixels kept free on the right while the
    /// bar is visible.
    /// </summary>
    private Rect Inner => Bounds.Deflate(new Thickness(3, 3, _bar.Visibility == Visibility.Visible ? 14 : 3, 3));

    protected override Size MeasureOverride(Size available)
    {
        Theme.Fonts(FontIndex);
        var widest = Items.Count == 0 ? 40 : Items.Max(i => Theme.Measure(FontIndex, TextOf(i)) + TextIndent(i));
        return new Size(widest + 10 + ScrollBar.Thickness, Math.Max(3, Items.Count) * RowHeight + 6);
    }

    protected override void ArrangeOverride(Rect bounds)
    {
        // Worked example: bounds height 106 and RowHeight 20 give 5 whole rows. With 12 items the
        // Maximum is 7*20 = 140 and the Viewport is 100. When every row fits, the Maximum is 0 and
        // the bar collapses.
        var viewport = Math.Max(1, (bounds.Height - 6) / RowHeight);
        _bar.Maximum = Math.Max(0, Items.Count - viewport) * RowHeight;
        _bar.Viewport = viewport * RowHeight;
        _bar.SmallStep = RowHeight;
        // FollowLast pins the scroll to the new Maximum on every arrange, so a list that keeps
        // growing keeps its last row in view.
        _bar.Value = FollowLast ? _bar.Maximum : _bar.Value;
        _bar.Visibility = _bar.Maximum > 0 ? Visibility.Visible : Visibility.Collapsed;
        _bar.Measure(new Size(ScrollBar.Thickness, bounds.Height));
        _bar.Arrange(new Rect(bounds.Right - ScrollBar.Thickness, bounds.Y, ScrollBar.Thickness, bounds.Height));
    }

    protected override void OnRender(DrawContext dc)
    {
        dc.SkinOr(Theme.ListWell, Bounds, Theme.Well, true);
        var inner = Inner;
        dc.PushClip(inner);
        // Rows start at the scroll offset, and rows wholly outside the clip are skipped but still
        // advance y.
        var y = inner.Y - _bar.Value;
        for (var i = 0; i < Items.Count; i++, y += RowHeight)
        {
            if (y + RowHeight < inner.Y || y > inner.Bottom) continue;
            if (i == SelectedIndex) dc.Fill(new Rect(inner.X, y, inner.Width, RowHeight), Theme.Selection);
            var item = Items[i];
            var tint = i == SelectedIndex ? Theme.Text : Theme.DimText;
            if (item is ToggleItem toggle)
            {
                var light = toggle.On ? Theme.LightOn : Theme.LightOff;
                if (light is not null)
                    dc.Image(light, inner.X + 3, y + (RowHeight - light.Height) / 2);
                tint = i == SelectedIndex ? Theme.Text : toggle.On ? Theme.Accent : Theme.DimText;
            }
            dc.Text(TextOf(item), inner.X + 4 + TextIndent(item), y + (RowHeight - Theme.LineHeight(FontIndex)) / 2, tint, FontIndex);
        }
        dc.PopClip();
        if (IsFocused) dc.Outline(Bounds, Theme.Accent.WithAlpha(120));
    }

    public int IndexAt(int x, int y)
    {
        var inner = Inner;
        if (!inner.Contains(x, y)) return -1;
        // Worked example: RowHeight 20, scroll Value 40 and a click 25 pixels below the inner top
        // give (25 + 40) / 20 = row 3. A click below the last item returns -1.
        var index = (y - inner.Y + _bar.Value) / RowHeight;
        return index < Items.Count ? index : -1;
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        var index = IndexAt(x, y);
        if (index >= 0) SelectedIndex = index;
    }

    protected internal override void OnDoubleClick(int x, int y)
    {
        var index = IndexAt(x, y);
        if (index >= 0) { SelectedIndex = index; ItemActivated?.Invoke(this, EventArgs.Empty); }
    }

    protected internal override bool OnWheel(int delta) => _bar.OnWheel(delta);

    protected internal override bool OnKey(FormKey key, bool shift)
    {
        // Number of whole rows in the viewport, at least 1, used for paging.
        var page = Math.Max(1, _bar.Viewport / Math.Max(1, RowHeight));
        var index = key switch
        {
            FormKey.Up => SelectedIndex - 1,
            FormKey.Down => SelectedIndex + 1,
            FormKey.PageUp => SelectedIndex - page,
            FormKey.PageDown => SelectedIndex + page,
            FormKey.Home => 0,
            FormKey.End => Items.Count - 1,
            _ => int.MinValue,
        };
        // Return is handled before the movement check, and it activates only when a row is
        // selected.
        if (key == FormKey.Return && SelectedIndex >= 0) { ItemActivated?.Invoke(this, EventArgs.Empty); return true; }
        if (index == int.MinValue || Items.Count == 0) return false;
        // The clamp makes Up with no selection (-1 - 1 = -2) land on row 0, and makes PageDown
        // past the end land on the last row.
        SelectedIndex = Math.Clamp(index, 0, Items.Count - 1);
        // Scrolls only as far as needed: a row above the viewport aligns to its top, and a row
        // below it aligns to its bottom.
        var top = SelectedIndex * RowHeight;
        if (top < _bar.Value) _bar.Value = top;
        else if (top + RowHeight > _bar.Value + _bar.Viewport) _bar.Value = top + RowHeight - _bar.Viewport;
        return true;
    }
}
