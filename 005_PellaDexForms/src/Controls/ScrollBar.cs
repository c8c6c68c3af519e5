/*
 * A vertical scrollbar whose Value runs from 0 to Maximum and raises Scrolled when it changes.
 * Presses on the arrow zones at each end step by SmallStep, presses on the track page by Viewport,
 * and the wheel steps by SmallStep per notch. The thumb's size and place are worked out fresh from
 * Track, Viewport, Maximum and Value on each use. A drag runs from OnMouseDown, which records
 * where it began, through OnMouseMove while the button stays pressed, to OnMouseUp, which ends it.
 */
using System;
using PellaDex.Forms.Drawing;
using PellaDex.Forms.Input;
using PellaDex.Forms.Layout;

namespace PellaDex.Forms.Controls;

/// <summary>The classic dark scrollbar: clicking an arrow scrolls, clicking the
/// track pages, the thumb drags.</summary>
public sealed class ScrollBar : Element
{
    public const int Thickness = 13;
    const int ArrowLength = 12;

    /// <summary>How much of the range one click on an arrow, or one wheel notch, scrolls.</summary>
    public int SmallStep { get; set; } = 8;

    private int _value;
    /// <summary>
    /// The value is clamped to 0..Maximum. Scrolled fires only when Set reports a change, so
    /// assigning the current value again just re-clamps it.
    /// </summary>
    public int Value { get => _value; set { if (Set(ref _value, Math.Clamp(value, 0, Maximum), nameof(Value))) Scrolled?.Invoke(this, EventArgs.Empty); } }

    public int Maximum { get; set; }
    public int Viewport { get; set; } = 1;
    public event EventHandler? Scrolled;

    protected override Size MeasureOverride(Size available) => new(Thickness, 32);

    /// <summary>
    /// The track is the span between the two arrow zones, never less than one pixel high.
    /// </summary>
    Rect Track => new(Bounds.X, Bounds.Y + ArrowLength, Bounds.Width, Math.Max(1, Bounds.Height - ArrowLength * 2));
    Rect Thumb
    {
        get
        {
            var track = Track;
            // The thumb is in proportion to the visible share: a track of 100, a Viewport of 50
            // and a Maximum of 150 give 100*50/200 = 25 pixels, with 7 as the floor. With no range
            // it fills the track.
            var length = Maximum <= 0 ? track.Height : Math.Max(7, track.Height * Viewport / (Viewport + Maximum));
            // That thumb at Value 75 has 100-25 = 75 pixels of travel, so it sits 75*75/150 = 37
            // pixels down the track.
            var at = Maximum <= 0 ? track.Y : track.Y + (track.Height - length) * Value / Maximum;
            return new Rect(track.X, at, track.Width, length);
        }
    }

    protected override void OnRender(DrawContext dc)
    {
        if (Theme.ScrollTrack is { } track) dc.Skin(track, Bounds);
        else { dc.Fill(Bounds, Theme.Shade); dc.Bevel(Bounds, sunken: false); }
        // With nothing to scroll, only the empty track is drawn.
        if (Maximum > 0) dc.SkinOr(Theme.ScrollThumb, Thumb, Theme.Accent, false);
    }

    /// <summary>
    /// Null while no drag is under way; otherwise the pointer y and the Value at the moment the
    /// thumb was grabbed.
    /// </summary>
    int? _dragFrom;
    int _dragValue;

    protected internal override void OnMouseDown(int x, int y, bool right)
    {
        var thumb = Thumb;
        // The arrow zones are tested before the thumb, so a press there always steps, even when
        // the thumb overlaps them.
        if (y < Bounds.Y + ArrowLength) { Value -= SmallStep; return; }
        if (y >= Bounds.Bottom - ArrowLength) { Value += SmallStep; return; }
        if (thumb.Contains(x, y)) { _dragFrom = y; _dragValue = Value; return; }
        Value += y < thumb.Y ? -Viewport : Viewport;     // clicking the track pages
    }

    protected internal override void OnMouseMove(int x, int y, bool pressed)
    {
        if (!pressed || _dragFrom is not { } from || Maximum <= 0) return;
        var room = Math.Max(1, Track.Height - Thumb.Height);
        // The pointer's movement is scaled from pixels of travel to units of range: 15 pixels over
        // 75 pixels of room with a Maximum of 150 adds 30 to the starting value.
        Value = _dragValue + (y - from) * Maximum / room;
    }

    protected internal override void OnMouseUp(int x, int y, bool over) => _dragFrom = null;

    /// <summary>
    /// A positive delta scrolls towards the top. The result is false when there is no range to
    /// scroll.
    /// </summary>
    protected internal override bool OnWheel(int delta) { Value -= delta * SmallStep; return Maximum > 0; }
}
