/*
 * Draws one list row for a fleet: a background picture, an animated status glyph, and then the
 * name, condition, speed, ship count and strength columns. The row also orders itself against
 * other fleet rows for the five sort codes. Advance is called from outside once per pass; it steps
 * _frame, which Draw adds to the glyph's base picture number. Every sort except by name puts
 * larger values first.
 */
using System.Linq;
using PellaDex.Data.Art;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Players; 
using System.Globalization;

namespace PellaDex.Ui.Widgets;

/// <summary>One fleet row with the fleet-board animation grammar.</summary> 
public sealed class FleetRow : ListRow 
{
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture; 
    /// <summary>
    /// Sort codes that Compare accepts; any other code makes rows compare equal.
    /// </summary>
    public const int SortByName = 600, SortByCondition = 601; 
    public const int SortBySpeed = 602, SortByShips = 603, SortByStrength = 604; 

    /// <summary>
    /// Animation frame shared by all three states. It is not reset when the fleet's state changes;
    /// Advance only wraps it once it passes the current state's end.
    /// </summary>
    private int _frame; 

    public FleetRow(Fleet fleet) 
    { 
        Fleet = fleet; 
    } 

    public Fleet Fleet { get; }

    public override int Height => 19; 

    /// <summary>The per-pass animation frame: combat grinds (0..24), 
    /// interception (0..29), or orders swing (0..14), and the end resets.</summary>
    public void Advance()
    {
        _frame++;
        // end is the last frame shown. In combat, frames 0 to 24 play, and reaching 25 resets to
        // 0. With no status, end is int.MaxValue, so the frame keeps counting.
        int end = Fleet.InCombat ? 24 : Fleet.Intercepting ? 29 : Fleet.Orders.Count > 0 ? 14 : int.MaxValue;
        if (_frame > end) _frame = 0;
    }

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        PictureLibrary art = assets.Pictures(ImageSet.Main);
        Sprite? back = art.Get(20020);
        if (back is not null) target.Draw(back, x, y - 1); 

        int icon, yAdjust; 
        // Combat takes priority over interception, and interception over orders. yAdjust raises
        // the glyph by 2 or 3 pixels.
        if (Fleet.InCombat)
        { icon = 20300; yAdjust = 2; } 
        else if (Fleet.Intercepting)
        { icon = 20350; yAdjust = 2; }
        else if (Fleet.Orders.Count > 0)
        { icon = 20330; yAdjust = 3; }
        else 
        icon = yAdjust = 0; 
        if (icon != 0)
        {
            Sprite? glyph = art.Get(icon + _frame); 
            if (glyph is not null) 
            target.Draw(glyph, x + 2, y - yAdjust); 
        } 

        BitmapText font = assets.Fonts.ForIndex(1), indexes = assets.Fonts.ForIndex(2); 
        // Baseline is placed 2 pixels above the row bottom, less the second font's line height
        // minus its ascent.
        int baseline = y + Height - (indexes.LineHeight - indexes.AscentFor(0)) - 2; 
        byte color = selected ? (byte)0x0E : (byte)0x16; 
        string ships = assets.Strings.Get(new TextRef(109, 2)); 
        font.Draw(target, Fleet.Name, x + 28, baseline, 0, 0, color, 0); 
        // Numeric columns are drawn with alignment 2 at fixed x offsets, all shifted by Grown.
        font.Draw(target, Game.FleetCondition(Fleet).ToString(_invariant) + ships, 
            x + 198 + Grown, baseline, 0, 2, color, 0); 
        // Invariant culture keeps the speed's decimal point and the count separators the same on
        // every locale.
        font.Draw(target, Fleet.Speed.ToString("0.0", _invariant), x + 245 + Grown, 
            baseline, 0, 2, color, 0); 
        font.Draw(target, Fleet.Ships.Count.ToString("#,0", _invariant), x + 291 + Grown, baseline, 0, 2, color, 0);
        font.Draw(target, Fleet.Strength.ToString("#,0", _invariant), x + 370 + Grown, baseline, 0, 2, color, 0); 
    } 

    public override int Compare(ListRow other, int sortCode) 
    { 
        // Rows of any other type compare equal.
        if (other is not FleetRow row) 
        return 0; 
        Fleet left = Fleet, right = row.Fleet;
        // Name sorts ascending by ordinal order. The other keys compare right to left, so larger
        // values come first.
        return sortCode switch 
        { 
            SortByName => string.CompareOrdinal(left.Name, right.Name), 
            SortByCondition => Game.FleetCondition(right).CompareTo(Game.FleetCondition(left)), 
            SortBySpeed => right.Speed.CompareTo(left.Speed), 
            SortByShips => right.Ships.Count.CompareTo(left.Ships.Count), 
            SortByStrength => right.Strength.CompareTo(left.Strength), 
            _ => 0 
        }; 
    } 
} 
