/*
 * Draws a scroll bar made of two arrows, a track and a thumb, and drives the list box named by
 * Details.Target from mouse input. The bar works along one axis chosen by Details.Vertical, and
 * every hit test and position is reduced to that axis, so the same code serves vertical and
 * horizontal bars. MouseDown records which part is held in _held, MouseMove repeats arrow steps or
 * continues a thumb drag, and MouseUp clears the hold. ShipRow, also here, is a list row that
 * shows a ship design's condition and name and sorts by either.
 */
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

public sealed class ScrollBarPane : Pane
{
    /// <summary>
    /// Arrow auto-repeat waits RepeatDelay milliseconds after the press and then steps every
    /// RepeatPeriod milliseconds; _delay holds whichever wait applies next.
    /// </summary>
    private const int RepeatDelay = 500;
    private const int RepeatPeriod = 100;
    /// <summary>
    /// 0 when nothing is held, 1 for the decrease arrow, 2 for the increase arrow, 3 for a drag on
    /// the track or thumb.
    /// </summary>
    private int _held;
    /// <summary>
    /// Time of the last repeat step; long.MinValue means the first MouseMove after a press still
    /// has to seed it.
    /// </summary>
    private long _lastStep;
    private int _delay;

    public ScrollBarPane(ViewNode node, int left, int top, ScrollBarDetails details)
        : base(node, left, top)
    {
        Details = details;
        _delay = RepeatDelay;
    }

    public ScrollBarDetails Details { get; }
    /// <summary>
    /// Looked up in the window on every use, so the bar does nothing while no ListBoxPane with that
    /// id exists.
    /// </summary>
    private ListBoxPane List => Window?.Get(Details.Target) as ListBoxPane;
    private Sprite Picture(int id) => Assets.Pictures(ImageSet.Main).Get(id);
    private bool Upright => Details.Vertical != 0;
    /// <summary>
    /// Projects a point onto the bar's axis; callers reuse y for this value even on horizontal
    /// bars.
    /// </summary>
    private int Along(int x, int y) => Upright ? y : x;

    private int Length(Sprite sprite, int fallback)
        => sprite is null ? fallback : Upright ? sprite.Height : sprite.Width;

    /// <summary>
    /// Both ends use the decrease picture's length, or 11 pixels if it is missing. Example: a
    /// vertical bar with Top 0, Height 100 and 11-pixel arrows has TrackTop 11 and TrackBottom 89.
    /// </summary>
    private int ArrowHeight => Length(Picture(Details.DecreasePicture), 11);
    private int Start => Upright ? Top : Left;
    private int TrackTop => Start + ArrowHeight;
    private int TrackBottom => Start + (Upright ? Height : Width) - ArrowHeight;

    private int ThumbHeight
        => Length(Picture(Details.ThumbPicture), 5);

    private void DrawAt(Framebuffer target, Sprite sprite, int along)
    {
        if (Upright)
            target.Draw(sprite, Left, along);
        else
            target.Draw(sprite, along, Top);
    }

    /// <summary>
    /// A press before the track steps the list back once, one past it steps forward, and one inside
    /// the track jumps the thumb to the pointer and starts a drag.
    /// </summary>
    protected internal override void MouseDown(int x, int y, int clicks)
    {
        var list = List;
        if (list is null || !list.Scrollable)
            return;
        y = Along(x, y);
        if (y < TrackTop)
        {
            _held = 1;
            list.Step(-1);
        }
        else if (y >= TrackBottom)
        {
            _held = 2;
            list.Step(1);
        }
        else
        {
            _held = 3;
            Drag(list, y);
        }
        _lastStep = long.MinValue;
    }

    protected internal override void MouseMove(int x, int y, long now)
    {
        var list = List;
        if (list is null || _held == 0)
            return;
        y = Along(x, y);
        if (_held == 3)
        {
            Drag(list, y);
            return;
        }

        // Repeats happen only through MouseMove calls; the first call after a press sets the
        // clock, so the first repeat comes RepeatDelay after it.
        if (_lastStep == long.MinValue)
            _lastStep = now;
        // Repeating pauses while the pointer is off the held arrow's end and resumes when it
        // returns, without resetting the clock.
        var over = _held == 1 ? y < TrackTop : y >= TrackBottom;
        if (!over || now - _lastStep < _delay)
            return;
        list.Step(_held == 1 ? -1 : 1);
        _lastStep = now;
        // After the first repeat, later ones come every RepeatPeriod until MouseUp restores the
        // longer delay.
        _delay = RepeatPeriod;
    }

    protected internal override void MouseUp(int x, int y)
    {
        _held = 0;
        _delay = RepeatDelay;
    }

    /// <summary>
    /// Maps the pointer to a list fraction over the track length minus the thumb, clamped to 0..1;
    /// Draw applies the inverse. Example: TrackTop 11, TrackBottom 89 and a 10-pixel thumb give a
    /// range of 68, so y 45 yields 34/68 = 0.5. A track no longer than the thumb gives 0.
    /// </summary>
    private void Drag(ListBoxPane list, int y)
    {
        var range = TrackBottom - ThumbHeight - TrackTop;
        list.SetFraction(range <= 0 ? 0 : Math.Clamp((y - TrackTop) / (double)range, 0, 1));
    }

    protected override void Draw(Framebuffer target)
    {
        var list = List;
        var scrollable = list?.Scrollable ?? false;
        // A list that cannot scroll first tries the track picture 50 ids on, falling back to the
        // normal track.
        var track = !scrollable ? Picture(Details.TrackPicture + 50) : null;
        track ??= Picture(Details.TrackPicture);
        if (track is not null)
        {
            // When the pane has grown, the track sprite is stretched by Grown and GrownHeight
            // instead of being drawn at its own size.
            if (Grown > 0 || GrownHeight > 0)
                target.DrawRegion(track, 0, 0, track.Width, track.Height, Left, Top,
                    track.Width + Grown, track.Height + GrownHeight, null, false);
            else
                target.Draw(track, Left, Top);
        }

        var down = Pick(Details.DecreasePicture, _held == 1);
        if (down is not null)
            DrawAt(target, down, Start);
        var up = Pick(Details.IncreasePicture, _held == 2);
        // The increase arrow is placed so its far edge meets the end of the pane, whatever its own
        // length.
        if (up is not null)
            DrawAt(target, up, TrackBottom + ArrowHeight - Length(up, 11));

        var thumb = Picture(Details.ThumbPicture + (_held != 0 ? RepeatPeriod : 0))
                    ?? Picture(Details.ThumbPicture);
        // The thumb is hidden while the list cannot scroll.
        if (!scrollable || list is null || thumb is null)
            return;
        DrawAt(target, thumb, TrackTop + (int)((TrackBottom - ThumbHeight - TrackTop) * list.Fraction));
    }

    /// <summary>
    /// Picks the disabled picture (id plus 200) while the list cannot scroll, otherwise the pressed
    /// picture (id plus 100) while held; each falls back to the base id.
    /// </summary>
    private Sprite? Pick(int id, bool held)
    {
        if (!(List?.Scrollable ?? false))
            return Picture(id + 200) ?? Picture(id);
        var sprite = Picture(id + (held ? RepeatPeriod : 0));
        return sprite ?? Picture(id);
    }
}

/// <summary>
/// A list row for one ship design, drawn as its condition percentage followed by its class and
/// name, and sortable by condition or name.
/// </summary>
public sealed class ShipRow : ListRow
{
    public const int SortByCondition = 500;
    public const int SortByName = 501;

    public ShipRow(PellaDex.Sim.Players.Design ship)
    {
        Ship = ship;
    }

    public PellaDex.Sim.Players.Design Ship { get; }

    public override void Draw(Framebuffer target, UiAssets assets,
        int x, int y, int width, bool selected)
    {
        target.FillRect(x, y, 50, Height, 0);
        var font = assets.Fonts.ForIndex(1);
        // Places the baseline so the font's descent ends at the bottom of the row.
        var top = y + Height - (font.LineHeight - font.AscentFor(0));
        var color = selected ? (byte)28 : (byte)159;
        // Formatted with the invariant culture and followed by the string at list 109, entry 2.
        var percent = Ship.ConditionPercent().ToString(
            System.Globalization.CultureInfo.InvariantCulture)
            + assets.Strings.Get(new TextRef(109, 2));
        font.Draw(target, percent, x + 40, top, 0, 2, color);
        font.Draw(target, Ship.ClassName + ": " + Ship.Name, x + 70, top, 0, 0, color);
    }

    /// <summary>
    /// Rows of another type, and unknown sort codes, compare as equal. Condition sorts descending
    /// because the other row's value is compared to this one, while names sort ascending by ordinal
    /// comparison.
    /// </summary>
    public override int Compare(ListRow other, int sortCode)
    {
        if (other is not ShipRow that)
            return 0;
        return sortCode switch
        {
            SortByCondition => that.Ship.ConditionPercent().CompareTo(Ship.ConditionPercent()),
            SortByName => string.Compare(Ship.Name, that.Ship.Name, StringComparison.Ordinal),
            _ => 0,
        };
    }
}
