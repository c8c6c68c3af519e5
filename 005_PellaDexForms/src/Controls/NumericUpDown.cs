/*
 * A spin box holding an integer kept within the Minimum..Maximum range. The left arrow steps down,
 * the right arrow steps up, and pressing the middle box turns horizontal dragging into Step-sized
 * changes. Holding an arrow repeats through OnTick, which is also the only place the current time
 * is recorded. Presses therefore schedule their first repeat from the last tick time.
 */
using System.Globalization;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;
using PellaDex.Render.TrueColor;
namespace PellaDex.Forms.Controls;

/// <summary>Numeric updown — bitmapped arrows count the value up or down (hold to repeat).</summary>
public sealed class NumericUpDown : Element
{
    private const int RepeatDelay = 500, RepeatPeriod = 25;   // ms
    private int _value;
    /// <summary>
    /// _now is the time of the latest tick, and _nextRepeat is when the next held-arrow step is
    /// due.
    /// </summary>
    private long _now, _nextRepeat;
    /// <summary>
    /// Value and x at the last press, the baseline a middle drag is measured from.
    /// </summary>
    private int _dragValue, _dragX;

    public int Minimum { get; set; }
    public int Maximum { get; set; } = 100;
    public int Step { get; set; } = 1;
    public int Value
    {
        get => _value;
        // The upper bound uses Math.Max because Math.Clamp throws when min exceeds max. With
        // Minimum 10 and Maximum 5 the value simply stays at 10.
        set { if (Set(ref _value, Math.Clamp(value, Minimum, Math.Max(Minimum, Maximum)))) ValueChanged?.Invoke(this, EventArgs.Empty); }
    }

    public override bool Focusable => true;
    public event EventHandler? ValueChanged;

    private int ArrowWidth => Theme.ArrowLeft?.Width ?? 12;
    protected override Size MeasureOverride(Size available) => new(ArrowWidth * 2 + 28, Math.Max(13, Theme.ArrowLeft?.Height ?? 13));
    private int ArrowHeight => Theme.ArrowLeft?.Height ?? Bounds.Height;

    protected override void OnRender(DrawContext dc)
    {
        var top = Bounds.Y + Math.Max(0, (Bounds.Height - ArrowHeight) / 2);
        var frame = Math.Min(Bounds.Height, ArrowHeight);
        var left = new Rect(Bounds.X, top, ArrowWidth, frame);
        var right = new Rect(Bounds.Right - ArrowWidth, top, ArrowWidth, frame);
        var box = new Rect(left.Right, top, Math.Max(0, right.X - left.Right), frame);
        dc.SkinOr(Theme.SpinBox, box, Theme.Well, true);
        Arrow(dc, left, IsPressed && Pressing < 0 ? Theme.ArrowLeftPressed ?? Theme.ArrowLeft! : Theme.ArrowLeft!);
        Arrow(dc, right, IsPressed && Pressing > 0 ? Theme.ArrowRightPressed ?? Theme.ArrowRight! : Theme.ArrowRight!);
        var text = _value.ToString(CultureInfo.InvariantCulture);
        var line = dc.LineHeight(Theme.DefaultFont);
        dc.PushClip(box);
        dc.Text(text, box.Right - 4 - dc.Measure(text, Theme.DefaultFont, false), box.Y + (box.Height - line) / 2, Theme.Text, Theme.DefaultFont);
        dc.PopClip();
        if (IsFocused) dc.Outline(box, Theme.Accent.WithAlpha(120));
    }

    private int Pressing { get; set; }   // -1 left, +1 right while auto-repeating

    private void Arrow(DrawContext dc, Rect r, RgbaImage? image)
    {
        if (image is not null) dc.ImageCentered(image, r);
        else { dc.Fill(r, Theme.Light); dc.Bevel(r, false); }
    }

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        // Hit test: -1 over the left arrow, +1 over the right one, and 0 in between. A 0 press
        // adds nothing now and makes later moves a drag.
        Pressing = x < Bounds.X + ArrowWidth ? -1 : x >= Bounds.Right - ArrowWidth ? 1 : 0;
        Value += Pressing * Step;
        (_nextRepeat, _dragValue, _dragX) = (_now + RepeatDelay, Value, x);
    }
    protected internal override void OnDoubleClick(int x, int y) => OnMouseDown(x, y, false);
    protected internal override void OnMouseMove(int x, int y, bool pressed)
    {
        // Worked example: Step 2 and a drag 15 pixels right from a pressed value of 40 set 40 + 30
        // = 70, which the setter then clamps.
        if (pressed && IsPressed && Pressing == 0) Value = _dragValue + (x - _dragX) * Step;
    }
    /// <summary>
    /// Clearing Pressing stops both the repeat loop and the pressed-arrow art.
    /// </summary>
    protected internal override void OnMouseUp(int x, int y, bool over) => Pressing = 0;
    protected internal override void OnTick(long now)
    {
        _now = now;
        // The loop catches up on every period missed since the last tick. If a tick arrives 80 ms
        // after the repeat is due, it adds 4 steps, for the times due, +25, +50 and +75.
        while (IsPressed && Pressing != 0 && now >= _nextRepeat) { Value += Pressing * Step; _nextRepeat += RepeatPeriod; }
    }
    protected internal override bool OnWheel(int delta) { Value += delta * Step; return true; }
    protected internal override bool OnKey(FormKey key, bool shift)
    {
        switch (key)
        {
            case FormKey.Left: case FormKey.Down: Value -= Step; return true;
            case FormKey.Right: case FormKey.Up: Value += Step; return true;
            default: return false;
        }
    }
}
