namespace PellaDex.Forms.Controls;

using PellaDex.Forms.Drawing;
using PellaDex.Render.TrueColor;

/// <summary>A check box: the box with its state drawn, and its text beside it. The box
/// is the theme's on/off artwork, or a hand-drawn sunken box when that is missing.</summary>
public class CheckBox : Element
{
    private bool _checked;
    private string _text = "";

    public bool IsChecked
    {
        // CheckedChanged fires only when Set returns true.
        get => _checked; set { if (Set(ref _checked, value, nameof(IsChecked))) CheckedChanged?.Invoke(this, EventArgs.Empty); }
    }
    public string Text { get => _text; set => Set(ref _text, value ?? "", nameof(Text)); }
    public int? Font { get; set; }
    public override bool Focusable => true;

    public event EventHandler? CheckedChanged;

    /// <summary>The "on" box artwork; null while the image is missing.</summary>
    protected virtual RgbaImage? On => Theme.CheckOn;

    /// <summary>The "off" box artwork; null while the image is missing.</summary>
    protected virtual RgbaImage? Off => Theme.CheckOff;

    private int FontIndex => Font ?? Theme.DefaultFont;
    /// <summary>
    /// The box is as wide as the wider artwork. With both images missing it is 10, matching the
    /// hand-drawn box.
    /// </summary>
    private int BoxSize => Math.Max(On?.Width ?? 0, Off?.Width ?? 10);

    protected override Layout.Size MeasureOverride(Layout.Size available)
    {
        Theme.Fonts(FontIndex);
        // The same fallback of 10 applies for height.
        int size = Math.Max(On?.Height ?? 0, Off?.Height ?? 10);
        // The box, a gap of 4 and the text.
        return new(BoxSize + 4 + Theme.Measure(FontIndex, _text), Math.Max(size, Theme.LineHeight(FontIndex)));
    }

    protected override void OnRender(DrawContext dc)
    {
        var image = _checked ? On : Off;
        var box = new Layout.Rect(Bounds.X, Bounds.Y, BoxSize, Bounds.Height);
        if (image is not null) dc.ImageCentered(image, box);
        else
        {
            // No artwork: a sunken 10-pixel box, filled when checked.
            var boxRect = new Layout.Rect(Bounds.X, Bounds.Y + (Bounds.Height - 10) / 2, 10, 10);
            dc.Fill(boxRect, Theme.Well); dc.Bevel(boxRect, true);
            // A 2-pixel inset leaves a 6x6 check mark.
            if (_checked) dc.Fill(boxRect.Deflate(new Layout.Thickness(2)), Theme.Accent);
        }
        int height = dc.LineHeight(FontIndex);
        // Hovering switches the text to the heading colour.
        dc.Text(_text, Bounds.X + BoxSize + 4, Bounds.Y + (Bounds.Height - height) / 2, IsMouseOver ? Theme.Heading : Theme.PanelText, FontIndex);
    }

    protected internal override void OnMouseUp(int x, int y, bool over)
    {
        if (over) Toggle();
    }

    protected internal override bool OnKey(Input.FormKey key, bool shift)
    {
        // Only Space toggles; Return falls through.
        if (key == Input.FormKey.Space) { Toggle(); return true; }
        return false;
    }

    /// <summary>Flips the check.</summary>
    protected virtual void Toggle() => IsChecked = !IsChecked;
}
