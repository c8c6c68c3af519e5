/*
 * Draws one planet as an 88 by 250 card and ranks it against other cards for the system view's
 * column list. Each draw first decides how much the viewer may know: the colony counts only when
 * the star's sight entry for the viewer is 2, and the text color then follows ownership or treaty
 * level. `Advance` must be called each tick to step the shared `_frame` counter that `Draw` uses
 * for the spinning planet and the combat effect. `Compare` turns a sort code into an ordering,
 * mostly largest first. `PlayerColors` maps a player index to a palette byte.
 */
using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One planet in the system view's column list.</summary>
public sealed class PlanetColumn(Planet planet, Star star, Player viewer) : ListRow
{
    /// <summary>
    /// Decides which colonies count as the viewer's own, which sight entry is read, and which
    /// habitability and population figures are used.
    /// </summary>
    private readonly Player _viewer = viewer;

    /// <summary>The planet it shows.</summary>
    public Planet Planet { get; } = planet;
    /// <summary>Its star.</summary>
    public Star Star { get; } = star;
    /// <inheritdoc/>
    public override int Height => 250;
    /// <inheritdoc/>
    public override int Width => 88;
    /// <summary>The plan names, by plan index.</summary>
    public IReadOnlyList<string> PlanNames { get; init; } = [];

    /// <summary>
    /// Any sight value other than 2 hides the colony, so the card then shows only what an
    /// uncolonized planet would.
    /// </summary>
    private Colony? Seen => Star.Sight[_viewer.Index] != 2 ? null : Planet.Colony;

    /// <summary>Advances the planet animation and the combat effect one tick.</summary>
    public void Advance(bool selected)
    {
        // The counter runs only while the card is selected or the planet is fighting, and drops
        // back to 0 otherwise, so each new selection starts the animation at its first frame.
        if (selected || Planet.InCombat)
        {
            // Counts 0 through 19 and then wraps: after 19 the increment gives 20, which is reset
            // to 0.
            if (++_frame > 19) _frame = 0;
        }
        else _frame = 0;
    }

    private int _frame;

    /// <inheritdoc/>
    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var colony = Seen;
        // 200 marks "no visible colony", 4 marks the viewer's own colony, and any other value
        // comes from the viewer's treaty with the owner.
        int level = colony == null ? 200 : colony.Owner == _viewer
            ? 4
            : _viewer.Treaties[colony.Owner.Index].Level();
        // Below 1 and 1 to 3 take treaty colors; 200 takes the no-colony pair; 4 and above take
        // the remaining pair.
        byte color = level switch
        {
            < 1 => selected ? (byte)18 : (byte)40,
            <= 3 => selected ? (byte)16 : (byte)92,
            200 => selected ? (byte)255 : (byte)5,
            _ => selected ? (byte)14 : (byte)22
        };
        var pictures = assets.Pictures(ImageSet.Main);
        if (pictures.Get(selected ? 17008 : 17013) is { } back) target.Draw(back, x, y);
        int cx = x + 44;
        // The planet frame advances only on the selected card; an unselected card always draws the
        // first animation image, base plus 20.
        int planet = SystemView.PlanetBase(Planet) + 20 + (selected ? _frame : 0);
        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Planets).Get(planet), cx + 12, y + 23);
        // `_frame` stays within 0 to 19, so this draws combat images 20300 to 20319.
        if (Planet.InCombat) MapPane.DrawCentered(target, pictures.Get(20300 + _frame % 25), cx + 12, y + 23);
        var font = assets.Fonts.ForIndex(1);
        void Tu(string text, int dx, int dy) => font.Draw(target, text, cx + dx, y + dy, align: 1, color: color);
        Tu(Planet.Name, 0, 80);
        MapPane.DrawCentered(target, pictures.Get(17001 + Colony.Habitability(_viewer.Species, Planet)), cx, y + 93);
        Tu(Planet.Score.ToString("0.0", Invariant), 0, 115);
        var strings = assets.Strings;
        if (colony == null)
        {
            // An unseen or empty planet shows only the viewer's possible maximum population.
            Tu(Number(Colony.MaximumPopulation(_viewer, Planet, null)), 0, 133);
            return;
        }
        // Growth is scaled by 10 and printed with one decimal, so a growth of 0.25 shows as "
        // +2.5".
        Tu(Number(colony.CurrentPopulation) + strings.Get(new TextRef(108, 4)) + Number(colony.MaxPopulation) +
           " +" + (colony.Growth * 10).ToString("0.0", Invariant), 0, 133);
        if (assets.Pictures(ImageSet.Empire).Get(colony.Owner.Flag + 1000) is { } flag)
            target.Draw(flag, cx - 35, y + 6);
        Tu(colony.Owner.Name, 0, 61);
        Tu(strings.Get(new TextRef(104, 0)) + Number(Income(colony)), 0, 151);
        Tu(Number(colony.Resources[2] * 10), 0, 169);
        Tu(Number(colony.Resources[1] * 10), 0, 187);
        Tu(Number(colony.Resources[3] * 10), 0, 206);
        Tu(Number(colony.Funding), 0, 223);
        // Every line from here on is drawn only when the colony's plan index has a name.
        if (colony.Plan < PlanNames.Count)
        {
            Tu(PlanNames[colony.Plan], 1, 241);
            if (colony.FirstOfKind(5) != null) MapPane.DrawCentered(target, pictures.Get(17010), cx + 36, y + 36);
            // Adds the counts of kinds 7, 9, 8 and 10. A total of 5 draws a 2-pixel-wide bar from
            // y+21 up to y+26.
            int shield = _defenseKinds.Sum(k => colony.FirstOfKind(k)?.Count ?? 0);
            if (shield > 0) target.FillRect(cx + 34, y + 26 - shield, 2, shield, (byte)18);
        }
    }

    /// <summary>
    /// Resource 0 is scaled by 10 before the colony upkeep is subtracted; sorting by income uses
    /// the same figure.
    /// </summary>
    private static double Income(Colony c) => c.Resources[0] * 10.0 - Sim.Game.ColonyUpkeep(c);
    /// <summary>
    /// Converts with `X87.ToInt`, then groups thousands with commas in the invariant culture.
    /// </summary>
    private static string Number(double value) => X87.ToInt(value).ToString("#,0", Invariant);

    /// <inheritdoc/>
    public override int Compare(ListRow other, int sortCode)
    {
        // A row of any other type compares as equal.
        if (other is not PlanetColumn q) return 0;
        var p = Planet;
        var o = q.Planet;
        switch (sortCode)
        {
            case SortByName: return string.CompareOrdinal(p.Name, o.Name);
            case SortByHabitability:
                // Habitability, wealth and population compare the other planet against this one,
                // so the highest values come first.
                return Colony.Habitability(_viewer.Species, o).CompareTo(Colony.Habitability(_viewer.Species, p));
            case SortByWealth: return o.Score.CompareTo(p.Score);
            case SortByPopulation:
            {
                // Colonized planets come first. Two colonized planets are ordered by current
                // population, and two uncolonized planets by the viewer's possible maximum.
                if ((p.Colony == null) != (o.Colony == null)) return p.Colony == null ? 1 : -1;
                if (p.Colony is { } pc && o.Colony is { } oc) return oc.CurrentPopulation.CompareTo(pc.CurrentPopulation);
                return Colony.MaximumPopulation(_viewer, o, null).CompareTo(Colony.MaximumPopulation(_viewer, p, null));
            }
            default:
                // Colonies sort ahead of the colonyless and the viewer's ahead of others; two colonyless
                // planets or two foreign colonies compare as equal.
                if ((p.Colony == null) != (o.Colony == null)) return p.Colony == null ? 1 : -1;
                if (p.Colony is not { } a || o.Colony is not { } b) return 0;
                if ((a.Owner == _viewer) != (b.Owner == _viewer)) return a.Owner != _viewer ? 1 : -1;
                if (a.Owner != _viewer) return 0;
                // Only pairs of the viewer's own colonies reach this switch. Empire and plan sort
                // by name, and every other code puts the largest value first.
                return sortCode switch
                {
                    SortByEmpire => string.CompareOrdinal(a.Owner.Name, b.Owner.Name),
                    SortByIncome => Income(b).CompareTo(Income(a)),
                    SortByEspionage => b.Resources[2].CompareTo(a.Resources[2]),
                    SortByResearch => b.Resources[1].CompareTo(a.Resources[1]),
                    SortByConstruction => b.Resources[3].CompareTo(a.Resources[3]),
                    SortBySubsidy => b.Funding.CompareTo(a.Funding),
                    SortByPlan => string.CompareOrdinal(PlanName(a), PlanName(b)),
                    _ => 0
                };
        }
    }

    /// <summary>
    /// A plan index with no name sorts as an empty string, which puts that colony ahead of named
    /// ones.
    /// </summary>
    private string PlanName(Colony c) => c.Plan < PlanNames.Count ? PlanNames[c.Plan] : "";

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly int[] _defenseKinds = [7, 9, 8, 10];

    /// <summary>The column sorting options.</summary>
    public const int SortByEmpire = 100, SortByName = 101, SortByHabitability = 102, SortByWealth = 103,
        SortByPopulation = 104, SortByIncome = 105, SortByEspionage = 106, SortByResearch = 107,
        SortByConstruction = 108, SortBySubsidy = 109, SortByPlan = 110;
}

/// <summary>
/// Wraps the index around the 16 entries, so player 17 gets the same color as player 1, which is
/// 145.
/// </summary>
internal static class PlayerColors
{
    /// <summary>The 16 player color indices, player index order.</summary>
    private static readonly byte[] _colors =
    [
        254, 145, 201, 140, 209, 15, 189, 153, 98, 38, 48, 133, 163, 69, 8, 114
    ];
    /// <summary>Player n's color index.</summary>
    public static byte For(int index) => _colors[index % _colors.Length];
}
