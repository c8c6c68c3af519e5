using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One maker line of a Review-deals pick list: race name and term.</summary>
public sealed class TreatyOfferRow(Player from, int state) : TextRow
{
    /// <summary>Offer state to its entry in string list 15000.</summary>
    private static readonly int[] _words = [1, 2, 12, 11, 3, 13, 14];

    public Player From { get; } = from;
    public int State { get; } = state;

    /// <summary>The clause word for an offer state.</summary>
    public static string Word(UiAssets assets, int state) =>
        assets.Strings.Get(new TextRef(15000, _words[state]));

    /// <summary>
    /// The caption is the race name, a space, then the clause word.
    /// </summary>
    public override string Text(UiAssets assets) => From.Name + " " + Word(assets, State);
}
