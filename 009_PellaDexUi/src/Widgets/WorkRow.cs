/*
 * A Work on Hand row holds exactly one of three kinds of work, each set through its own factory.
 * Draw takes the first kind that applies, in order: an improvement, a yard with a non-empty queue,
 * then a repair. It draws the work's name on the left and its percentage right-aligned. A yard row
 * whose queue is empty draws nothing.
 */
using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Render.Fonts;
using PellaDex.Sim.Players;
using PellaDex.Sim.Numerics;

namespace PellaDex.Ui.Widgets;

/// <summary>One row of the Work on Hand list: an improvement building on a planet,
/// a shipyard's build queue, or a repair.</summary>
public sealed class WorkRow : ListRow
{
    /// <summary>
    /// The constructor is private, so rows come only from the three factories, each of which sets
    /// one field.
    /// </summary>
    private WorkRow(Improvement? improvement, Structure? yard, Structure? repair)
    {
        Improvement = improvement;
        Yard = yard;
        Repair = repair;
    }
    public Improvement? Improvement { get; }
    public Structure? Yard { get; }
    public Structure? Repair { get; }

    public static WorkRow Building(Improvement improvement) => new(improvement, null, null);
    public static WorkRow Shipbuilding(Structure yard) => new(null, yard, null);
    public static WorkRow Repairing(Structure structure) => new(null, null, structure);

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var strings = assets.Strings;
        var c = CultureInfo.InvariantCulture;
        string name;
        int percent;
        if (Improvement is { } building)
        {
            // The name is looked up in the string table by the tech id plus 100000.
            name = strings.Get(new TextRef(100000 + building.Tech.Id, 0));
            // The cast truncates and only the low eight bits are kept: 73.9 gives 73.
            percent = (int)building.Percent & 0xFF;
        }
        else if (Yard is { Queue.Count: > 0 } yard)
        {
            // Shows the first queued design's class and name.
            name = yard.Queue[0].ClassName + ": " + yard.Queue[0].Name;
            // Progress over total as a percentage, converted by X87.ToInt.
            percent = X87.ToInt(yard.Progress / yard.Total * 100);
        }
        else if (Repair is { } repair)
        {
            // A kind missing from _kindNames falls back to entry 0 through GetValueOrDefault.
            name = strings.Get(new TextRef(101, 6)) + repair.Count.ToString(c) + " " + strings.Get(new TextRef(101, _kindNames.GetValueOrDefault(repair.Tech.Kind)));
            percent = X87.ToInt(repair.Percent);
        }
        else
        {
            return;
        }
        BitmapText font = assets.Fonts.ForIndex(0);
        // The baseline sits the font's descent above the row's bottom edge.
        int baseline = y + Height - (font.LineHeight - font.AscentFor(0));
        font.Draw(target, name, x + 10, baseline, 0, 0, 22, 0);
        // The percentage is right-aligned 5 pixels inside the right edge, followed by a suffix
        // from the string table.
        font.Draw(target, percent.ToString("#,0", c) + strings.Get(new TextRef(104, 4)), x + width - 5, baseline, 0, 2, 22, 0);
    }

    // Rows keep their given order.
    public override int Compare(ListRow other, int sortCode) => 0;

    /// <summary>
    /// Maps a tech's kind to the entry in string group 101 used for its name; the keys are not in
    /// numeric order.
    /// </summary>
    private static readonly Dictionary<int, int> _kindNames = new()
    {
        [5] = 0,
        [6] = 1,
        [9] = 2,
        [7] = 3,
        [8] = 4,
        [10] = 5,
    };
}
