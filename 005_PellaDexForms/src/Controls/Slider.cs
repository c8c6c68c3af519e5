/*
 * A horizontal slider whose Value stays between Minimum and Maximum and raises ValueChanged when
 * it changes. Rendering and Drag share one mapping through Room, so the handle is drawn where the
 * pointer placed it. Drag snaps the value to a multiple of Step from Minimum. Keys and the wheel
 * step it by Step, and Home and End jump to the ends.
 */
using System;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>
/// A horizontal slider: drag the handle, click the track to jump, arrows and
/// the wheel step it, the value is discrete — snapped to <see cref="Step"/>.
/// </summary>
public sealed class Slider : Element
{
    const int HandleWidth = 8;

    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;

    /// <summary>The notch the value snaps to as the handle is dragged.</summary>
    public int Step { get; set; } = 1;

    private int _value;
    public int Value
    {
        get => _value;
        // The upper bound is lifted to Minimum, so a Maximum set below Minimum pins the value at
        // Minimum instead of handing Math.Clamp an inverted range.
        set { if (Set(ref _value, Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum)), nameof(Value))) ValueChanged?.Invoke(this, EventArgs.Empty); }
    }

    public override bool Focusable => true;
    public event EventHandler? ValueChanged;

    protected override Size MeasureOverride(Size available) => new(100, 14);

    /// <summary>
    /// The handle's travel in pixels: at Room the handle sits flush against the right edge.
    /// </summary>
    int Room => Math.Max(1, Bounds.Width - HandleWidth);

    protected override void OnRender(DrawContext dc)
    {
        var track = new Rect(Bounds.X, Bounds.Y + Bounds.Height / 2 - 2, Bounds.Width, 4);
        dc.Fill(track, Theme.Well);
        dc.Bevel(track, sunken: false);
        var span = Math.Max(1, Maximum - Minimum);
        // The handle's offset: with a width of 108 (Room 100), a range of 0..50 and a value of 25,
        // it sits 100*25/50 = 50 pixels in.
        var at = Room * (Value - Minimum) / span;
        dc.Fill(new Rect(track.X + 1, track.Y + 1, at, 2), Theme.Accent);   // the lit part
        var handle = new Rect(Bounds.X + at, Bounds.Y, HandleWidth, Bounds.Height);
        dc.SkinOr(IsPressed ? Theme.ButtonPressed ?? Theme.Button : Theme.Button, handle, Theme.Light, IsPressed);
        if (IsFocused) dc.Outline(handle, Theme.Accent);
    }

    protected internal override void OnMouseDown(int x, int y, bool right) => Drag(x);
    protected internal override void OnMouseMove(int x, int y, bool pressed) { if (pressed) Drag(x); }
    /// <summary>
    /// One wheel notch moves by delta steps. The setter clamps the result.
    /// </summary>
    protected internal override bool OnWheel(int delta) { Value += delta * Step; return true; }

    protected internal override bool OnKey(FormKey key, bool shift)
    {
        switch (key)
        {
            // Down lowers the value like Left, and Up raises it like Right.
            case FormKey.Left or FormKey.Down: Value -= Step; return true;
            case FormKey.Right or FormKey.Up: Value += Step; return true;
            case FormKey.Home: Value = Minimum; return true;
            case FormKey.End: Value = Maximum; return true;
            default: return false;
        }
    }

    void Drag(int x)
    {
        // The handle's centre follows the pointer, so half the handle width is taken off before
        // scaling pixels to the range.
        var raw = Minimum + (x - Bounds.X - HandleWidth / 2) * (Maximum - Minimum) / Room;
        // Rounds to the nearest step from Minimum: with Step 5, a raw offset of 12 gives
        // (12+2)/5*5 = 10 and 13 gives 15. Math.Max keeps a Step of zero from dividing by zero.
        Value = Minimum + (raw - Minimum + Step / 2) / Math.Max(1, Step) * Math.Max(1, Step);   // snap round
    }
}
