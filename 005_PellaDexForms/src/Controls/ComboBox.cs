using PellaDex.Forms.Drawing;

namespace PellaDex.Forms.Controls;

/// <summary>A combo box: the bordered field with its current selection, its arrow button
/// beside it, and a drop-down list that opens below (or above) when clicked.</summary>
public sealed class ComboBox : ItemsControl
{
    private const int MaxRows = 8;
    private DropList? _drop;
    private const int ArrowWidth = 14;      // the arrow button's width

    public int? Font { get; set; }
    public override bool Focusable => true;

    /// <summary>The drop-down is one of the form's overlays.</summary>
    public bool IsDropDownOpen => _drop is not null && Form?.HasOverlay(_drop) == true;

    private int FontIndex => Font ?? Theme.DefaultFont;
    /// <summary>The arrow button's room: the field's right inset, the button itself and
    /// its margins.</summary>
    private int ArrowRoom => (Theme.Field?.Right ?? 2) + 4 + ArrowWidth + 4;

    protected override Layout.Size MeasureOverride(Layout.Size available) =>
        new(
            (Items.Count == 0 ? 40 : Items.Max(i => Theme.Measure(FontIndex, TextOf(i)))) + Theme.FieldTextInset + ArrowRoom,
            Math.Max(18, Theme.LineHeight(FontIndex) + 6));

    protected override void OnRender(DrawContext dc)
    {
        dc.SkinOr(Theme.Field, Bounds, Theme.Well, true);

        int height = dc.LineHeight(FontIndex);
        // Clipping keeps long text from running under the arrow.
        dc.PushClip(Bounds.Deflate(new Layout.Thickness(Theme.FieldTextInset, 0, ArrowRoom, 0)));
        dc.Text(TextOf(SelectedItem), Bounds.X + Theme.FieldTextInset, Bounds.Y + (Bounds.Height - height) / 2, Theme.Text, FontIndex);
        dc.PopClip();

        // This matches ArrowRoom's layout: the inset, 4 pixels, then the button.
        var arrow = new Layout.Rect(Bounds.Right - (Theme.Field?.Right ?? 2) - 4 - ArrowWidth, Bounds.Y, ArrowWidth, Bounds.Height);
        // Without the arrow image, an accent bar stands in for it.
        if (Theme.ArrowDown is { } drop) dc.ImageCentered(drop, arrow);
        else dc.Fill(new Layout.Rect(arrow.X + 3, arrow.Y + Bounds.Height / 2 - 1, 7, 2), Theme.Accent);
        if (IsFocused) dc.Outline(Bounds, Theme.Accent.WithAlpha(120));
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        if (IsDropDownOpen) Close(); else Open();
    }

    /// <summary>
    /// The second click of a quick pair toggles again.
    /// </summary>
    protected internal override void OnDoubleClick(int x, int y) => OnMouseDown(x, y, false);

    protected internal override bool OnKey(Input.FormKey key, bool shift)
    {
        // Up/Down move the selection; Return/Space toggle the list; Escape closes it.
        switch (key)
        {
            case Input.FormKey.Up when Items.Count > 0:
                // From no selection (-1), both Up and Down land on 0.
                SelectedIndex = Math.Max(0, SelectedIndex - 1);
                return true;
            case Input.FormKey.Down when Items.Count > 0:
                SelectedIndex = Math.Min(Items.Count - 1, SelectedIndex + 1);
                return true;
            case Input.FormKey.Return or Input.FormKey.Space:
                if (IsDropDownOpen) Close(); else Open();
                return true;
            case Input.FormKey.Escape when IsDropDownOpen:
                Close();
                return true;
        }
        return false;
    }

    /// <summary>One row of the open list: pick it and close.</summary>
    internal void Picked(int index) { SelectedIndex = index; Close(); }

    private void Open()
    {
        var form = Form;
        // There is no list without a form or without items.
        if (form is null || Items.Count == 0) return;

        // A new list is built on every open. It copies Items and the selection, so later changes
        // to Items are not seen.
        _drop = new DropList(this) { Font = Font, DisplayMemberPath = DisplayMemberPath };
        _drop.Items.AddRange(Items);
        _drop.SelectedIndex = SelectedIndex;

        // At line height 12 a row is 14, and 20 items cap at 8 rows: 8 * 14 + 6 = 118.
        int rows = Theme.LineHeight(FontIndex) + 2, height = Math.Min(Items.Count, MaxRows) * rows + 6;
        // The list opens above when it would pass the form's bottom edge.
        bool below = Bounds.Bottom + height <= form.Bounds.Bottom;
        form.ShowOverlay(_drop, new Layout.Rect(Bounds.X, below ? Bounds.Bottom : Bounds.Y - height, Bounds.Width, height));
    }

    private void Close()
    {
        if (_drop is null) return;
        // _drop is cleared even when there is no form.
        Form?.CloseOverlay(_drop);
        _drop = null;
    }
}
