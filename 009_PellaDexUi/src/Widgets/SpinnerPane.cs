/*
 * Tracks which part of the spinner is pressed and turns presses, timed moves and drags into
 * changes of Value clamped to Min and Max. An arrow press steps once at once and then auto-repeats
 * through later MouseMove calls, while a drag in the box adds the horizontal offset from the press
 * point to the value held at the press. Every change plays a rising or falling sound, and the
 * final Value is posted with Message on MouseUp. Draw lays the three pictures side by side and
 * centres the value, or a name looked up from NamesList, over them.
 */
using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// A decrease arrow, a value box and an increase arrow. Dragging inside the box
/// changes the value continuously, one step per horizontal pixel moved.
/// </summary>
public sealed class SpinnerPane : Pane
{
    /// <summary>
    /// The first repeat comes RepeatDelay milliseconds after the first move following a press, then
    /// one follows every RepeatPeriod milliseconds.
    /// </summary>
    private const int RepeatDelay = 500;
    private const int RepeatPeriod = 25;
    private Part _held = Part.None;
    /// <summary>
    /// False while the pointer is off the held arrow, which pauses repeats and draws the arrow
    /// unpressed.
    /// </summary>
    private bool _heldOver;
    /// <summary>
    /// long.MinValue marks that no repeat has been scheduled since the press.
    /// </summary>
    private long _nextRepeat;
    /// <summary>
    /// Value and pointer x at the press in the box, the base for drag changes.
    /// </summary>
    private int _dragValue;
    private int _dragX;

    public SpinnerPane(ViewNode node, int left, int top, SpinnerDetails details)
        : base(node, left, top)
    {
        Details = details;
        Value = details.Range.Value;
        Min = details.Range.Min;
        Max = details.Range.Max;
    }

    public SpinnerDetails Details { get; }
    public int Value { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
    public int NamesList { get; set; }
    public bool PercentSuffix { get; set; }

    public int Message => Details.Range.ChangeMessage;

    /// <summary>
    /// Parts are laid out left to right with widths taken from their pictures; a missing picture
    /// gives width 0.
    /// </summary>
    private (int Left, int Width) Decrease =>
        (Left, PictureWidth(Details.DecreasePicture));

    private (int Left, int Width) Box =>
        (Left + Decrease.Width, PictureWidth(Details.BackgroundPicture));

    private (int Left, int Width) Increase =>
        (Box.Left + Box.Width, PictureWidth(Details.IncreasePicture));

    private int PictureWidth(int picture)
        => Assets.Pictures(ImageSet.Main).Get(picture)?.Width ?? 0;

    private Part PartAt(int x, int y)
    {
        // Strict comparisons, so pixels on a part's edges or on the pane's top and bottom rows hit
        // nothing.
        bool Inside((int Left, int Width) r)
            => x > r.Left && x < r.Left + r.Width && y > Top && y < Top + Height;
        if (Inside(Decrease))
            return Part.Decrease;
        if (Inside(Increase))
            return Part.Increase;
        return Inside(Box) ? Part.Box : Part.None;
    }

    protected internal override void MouseWithin(int x, int y)
        => Assets.Cursor.Show(PartAt(x, y) == Part.Box ? 90 : 50);

    protected internal override void MouseLeft() => Assets.Cursor.Show(50);

    protected internal override void MouseDown(int x, int y, int clicks)
    {
        _held = PartAt(x, y);
        _heldOver = true;
        // A press outside all parts leaves _held at None, so the later MouseUp posts nothing.
        if (_held is Part.Decrease or Part.Increase)
        {
            Step(_held);
            _nextRepeat = long.MinValue;
        }
        else if (_held == Part.Box)
            (_dragValue, _dragX) = (Value, x);
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        if (_held is Part.Decrease or Part.Increase)
        {
            _heldOver = PartAt(x, y) == _held;
            if (_nextRepeat == long.MinValue)
                _nextRepeat = now + RepeatDelay;
            else if (_heldOver && now >= _nextRepeat)
            {
                Step(_held);
                _nextRepeat = now + RepeatPeriod;
            }

            return;
        }

        if (_held == Part.Box)
        {
            // Example: with Value 10 pressed at x 100, Min 0 and Max 20, moving to x 115 gives 25,
            // clamped to 20, and moving back to x 95 gives 5.
            var value = Math.Clamp(_dragValue + (x - _dragX), Min, Max);
            Sound(value - Value);
            Value = value;
        }
    }

    private void Step(Part part)
    {
        var value = Math.Clamp(Value + (part == Part.Increase ? 1 : -1), Min, Max);
        Sound(value - Value);
        Value = value;
    }

    private void Sound(int change)
    {
        // No sound when the value did not move, as when clamped at a limit, or when Details.Sound
        // is 0; a decrease plays the id 100 above.
        if (change == 0 || Details.Sound == 0)
            return;
        PlaySound(change > 0 ? Details.Sound : Details.Sound + 100);
    }

    protected internal override void MouseUp(int x, int y)
    {
        if (_held == Part.None)
            return;
        _held = Part.None;
        // Posted once per press, even if the value ended where it started.
        Post(Message, Value);
    }

    protected override void Draw(Framebuffer target)
    {
        var pictures = Assets.Pictures(ImageSet.Main);
        // Disabled pictures sit 200 ids above the base and pressed ones 100 above; each falls back
        // to the base picture.
        Sprite? Pick(int picture, bool pressed)
        {
            if (!Enabled)
                return pictures.Get(picture + 200) ?? pictures.Get(picture);
            return pictures.Get(picture + (pressed ? 100 : 0)) ?? pictures.Get(picture);
        }

        var down = Pick(Details.DecreasePicture, _held == Part.Decrease && _heldOver);
        if (down is not null)
            target.Draw(down, Decrease.Left, Top);
        var background = Pick(Details.BackgroundPicture, false);
        if (background is not null)
            target.Draw(background, Box.Left, Top);
        var up = Pick(Details.IncreasePicture, _held == Part.Increase && _heldOver);
        if (up is not null)
            target.Draw(up, Increase.Left, Top);

        if (!Enabled)
            return;
        // Names are indexed from Min, so with Min -2 a Value of -2 reads entry 0 and a Value of 1
        // reads entry 3.
        var text = NamesList != 0
            ? Assets.Strings.Get(new TextRef(NamesList, Math.Abs(Min) + Value))
            : Value.ToString(CultureInfo.InvariantCulture) + (PercentSuffix ? Assets.Strings.Get(new TextRef(109, 2)) : "");
        var font = Assets.Fonts.ForIndex(128);
        // Centres the line box vertically, then moves down by the line's descent to get the
        // baseline, plus one pixel.
        var baseline = Top + Height / 2 + font.LineHeight / 2
            - (font.LineHeight - font.AscentFor(0)) + 1;
        font.Draw(target, text, Left + Width / 2, baseline, 0, 1, Details.Color);
    }

    /// <summary>
    /// Which part of the spinner a point or a press falls on.
    /// </summary>
    private enum Part
    {
        None,
        Increase,
        Decrease,
        Box,
    }
}
