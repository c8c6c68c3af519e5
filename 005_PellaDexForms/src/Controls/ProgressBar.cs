using PellaDex.Forms.Drawing;
using PellaDex.Forms.Layout;
namespace PellaDex.Forms.Controls;

/// <summary>Progress bar: a sunken well whose accent bar grows to <see cref="Value"/> ∕ <see cref="Maximum"/>.</summary>
public sealed class ProgressBar : Element
{
    private int _value;
    public int Maximum { get; set; } = 100;
    /// <summary>
    /// Value is held between 0 and the Maximum current at the time of setting.
    /// </summary>
    public int Value { get => _value; set => Set(ref _value, Math.Clamp(value, 0, Maximum)); }

    protected override Size MeasureOverride(Size available) => new(100, 10);
    protected override void OnRender(DrawContext dc)
    {
        dc.Fill(Bounds, Theme.Well);
        dc.Bevel(Bounds, sunken: true);   // the well bevel is the sunken rim the fill sits in
        // The fill sits inside a 1 px rim. Example: width 100 gives inner 98, and Value 25 of 100
        // gives 98 * 25 / 100 = 24 px. A Maximum of 0 or less draws nothing.
        var fill = Bounds.Deflate(new Thickness(1)); fill = fill with { Width = Maximum <= 0 ? 0 : fill.Width * Value / Maximum };
        dc.Fill(fill, Theme.Accent);
    }
}
