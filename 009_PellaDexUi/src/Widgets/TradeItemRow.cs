/*
 * Supplies the caption for one offer line in a deal pick list. Kind chooses how Value is read. The
 * caption is rebuilt from live game state on each Text call, and a planet or ship that can no
 * longer be found gives an empty string.
 */
using System.Globalization;
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>A caption line of a Deal-offer pick list, indented under its heading row.</summary>
public sealed class TradeItemRow(Game game, int kind, int value) : TextRow
{
    /// <summary>
    /// Kind codes read by Text. A Kind other than 0–3, TechItem included, falls to the last arm.
    /// </summary>
    public const int PlanetItem = 0, ShipItem = 1, CreditsItem = 2, MapItem = 3, TechItem = 4;

    public int Kind { get; } = kind;
    public int Value { get; } = value;

    /// <summary>
    /// Indented 10px under its heading row.
    /// </summary>
    protected override int Indent => 10;

    /// <summary>
    /// A planet is found by ObjectId across every star's planets, and a ship is shown as
    /// "ClassName: Name". Credits append the raw amount with no grouping, so 2500 gives the caption
    /// plus "2500". The last arm reads entry 0 of list 100000+Value.
    /// </summary>
    public override string Text(UiAssets assets) => Kind switch
    {
        PlanetItem => game.Universe.Stars.SelectMany(static s => s.Planets).FirstOrDefault(p => p.ObjectId == Value)?.Name ?? "",
        ShipItem => game.FindShip(Value) is { } ship ? ship.ClassName + ": " + ship.Name : "",
        CreditsItem => assets.Strings.Get(new TextRef(104, 0))
            + Value.ToString(CultureInfo.InvariantCulture),
        MapItem => assets.Strings.Get(new TextRef(85, 1)),
        _ => assets.Strings.Get(new TextRef(100000 + Value, 0))
    };
}
