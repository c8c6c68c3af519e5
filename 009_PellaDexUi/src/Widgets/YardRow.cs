/*
 * A Manufacturing Centers row pairs a colony with one of its shipyards. Draw puts a bar picture
 * behind the row and then five right-aligned columns after the planet name: condition, work
 * points, the first project, and its progress. Every column moves right by Grown. Compare sorts
 * rows by the column given in the sort code. Condition, Points and Progress are worked out again
 * on every access, not stored.
 */
using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Render.Fonts;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One row of the Manufacturing Centers list: a colony's shipyard,
/// working on a design or idle.</summary>
public sealed class YardRow : ListRow
{
    public YardRow(Colony colony, Structure yard)
    {
        Colony = colony;
        Yard = yard;
    }

    public Colony Colony { get; }
    public Structure Yard { get; }

    /// <summary>
    /// Fixed row height, also used to place the text baseline.
    /// </summary>
    public override int Height => 19;

    /// <summary>
    /// The yard's percent, truncated to an integer.
    /// </summary>
    private int Condition => (int)Yard.Percent;

    /// <summary>
    /// Game.YardWork gets the yard and ten times the colony's fourth resource; the result is
    /// truncated.
    /// </summary>
    private int Points => (int)Game.YardWork(Yard, Colony.Resources[3] * 10);

    /// <summary>
    /// Used only when the queue is not empty: Draw shows "----" otherwise, and sorting uses
    /// ProgressOrZero instead.
    /// </summary>
    private int Progress => (int)(Yard.Progress / Yard.Total * 100);


    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        if (assets.Pictures(ImageSet.Main).Get(20021) is { } bar)
        {
            // The bar's right edge is pinned at x + 372 + Grown, so a wider picture starts further
            // left.
            target.Draw(bar, x + 373 + Grown - 1 - bar.Width, y - 1);
        }
        BitmapText font = assets.Fonts.ForIndex(1);
        // Two pixels higher than a baseline set the descent above the row's bottom.
        int baseline = y + Height - (font.LineHeight - font.AscentFor(0)) - 2;
        // Text uses palette index 14 when the row is selected and 22 otherwise.
        byte color = selected ? (byte)14 : (byte)22;
        StringTable strings = assets.Strings;
        string percentSign = strings.Get(new TextRef(109, 2));
        Design? queued = Yard.Queue.Count > 0 ? Yard.Queue[0] : null;
        font.Draw(target, Colony.Planet.Name, x + 28, baseline, 0, 0, color, 0);
        font.Draw(target, Condition.ToString(_invariant) + percentSign, x + 170 + Grown, baseline, 0, 2, color, 0);
        font.Draw(target, Points.ToString("#,0", _invariant), x + 213 + Grown, baseline, 0, 2, color, 0);
        // A busy yard with three queued designs reads "3 / Class: Name"; an idle yard shows the
        // string-table text instead.
        string project = queued is null ? strings.Get(new TextRef(85, 5)) : Yard.Queue.Count.ToString(_invariant) + " / " + queued.ClassName + ": " + queued.Name;
        font.Draw(target, project, x + 328 + Grown, baseline, 0, 2, color, 0);
        font.Draw(target, queued is null ? "----" : Progress.ToString(_invariant) + percentSign, x + 370 + Grown, baseline, 0, 2, color, 0);
    }

    public override int Compare(ListRow other, int sortCode)
    {
        // A row of another type compares as equal.
        if (other is not YardRow row)
        {
            return 0;
        }
        // Descending orders compare the other row against this one. For projects with only one
        // yard busy, say this one, 0 - 1 gives -1 and this row sorts first; two idle yards give 0.
        return sortCode switch
        {
            // Name ascending; condition, points and progress descending; projects by
            // name, with idle yards after busy ones.
            SortByName => string.CompareOrdinal(Colony.Planet.Name, row.Colony.Planet.Name),
            SortByCondition => row.Condition.CompareTo(Condition),
            SortByPoints => row.Points.CompareTo(Points),
            SortByProject when Yard.Queue.Count > 0 && row.Yard.Queue.Count > 0 => string.CompareOrdinal(Yard.Queue[0].Name, row.Yard.Queue[0].Name),
            SortByProject => (row.Yard.Queue.Count > 0 ? 1 : 0) - (Yard.Queue.Count > 0 ? 1 : 0),
            SortByProgress => row.ProgressOrZero.CompareTo(ProgressOrZero),
            _ => 0,
        };
    }

    /// <summary>
    /// An idle yard counts as 0, so it sorts after any busy yard that has progress.
    /// </summary>
    private int ProgressOrZero => Yard.Queue.Count > 0 ? Progress : 0;

    /// <summary>
    /// The invariant culture keeps numbers and digit grouping the same on any machine.
    /// </summary>
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    /// <summary>The sort codes of the list's columns.</summary>
    public const int SortByName = 700;
    public const int SortByCondition = 701;
    public const int SortByPoints = 702;
    public const int SortByProject = 703;
    public const int SortByProgress = 704;
}
