/*
 * A push button that sizes itself to its text, draws the theme's button artwork and a centred
 * label, and raises Click when the mouse is released over it or Return or Space is pressed.
 */
using PellaDex.Forms.Drawing;

namespace PellaDex.Forms.Controls;

/// <summary>A push button.</summary>
public class Button : Element
{
    private string _text = "";

    public string Text { get => _text; set => Set(ref _text, value ?? "", nameof(Text)); }
    public int? Font { get; set; }
    public override bool Focusable => true;

    public event EventHandler? Click;

    protected int FontIndex => Font ?? Theme.DefaultFont;

    protected override Layout.Size MeasureOverride(Layout.Size available) =>
        new(Theme.Measure(FontIndex, _text, true) + 24, Math.Max(17, Theme.LineHeight(FontIndex) + 6));

    protected override void OnRender(DrawContext dc)
    {
        // Holding the button but dragging off it draws it raised again.
        bool pressed = IsPressed && IsMouseOver;
        dc.SkinOr(pressed ? Theme.ButtonPressed ?? Theme.Button : Theme.Button, Bounds, Theme.Light, pressed);
        if (!dc.Enabled) dc.Fill(Bounds, Theme.Shade.WithAlpha(120));

        int fi = FontIndex, width = dc.Measure(_text, fi, true), metrics = dc.LineHeight(fi);
        // The label is centred, then nudged 3 pixels right.
        dc.Text(_text, Bounds.X + (Bounds.Width - width) / 2 + 3, Bounds.Y + (Bounds.Height - metrics) / 2, pressed ? Theme.ButtonPressedText : Theme.ButtonText, fi, true);
        if (IsFocused) dc.Outline(Bounds, Theme.Accent.WithAlpha(160));
    }

    protected internal override void OnMouseUp(int x, int y, bool over)
    {
        // A release away from the button does not click.
        if (over) OnClick();
    }

    protected internal override bool OnKey(Input.FormKey key, bool shift)
    {
        if (key is Input.FormKey.Return or Input.FormKey.Space) { OnClick(); return true; }
        return false;
    }

    /// <summary>Raises <see cref="Click"/>.</summary>
    protected virtual void OnClick() => Click?.Invoke(this, EventArgs.Empty);
}
