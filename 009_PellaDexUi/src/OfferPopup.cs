using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui;

/// <summary>The pop-up a proposal comes in on (view 43000): an incoming treaty or trade offer, answered
/// with Accept or Reject; Cancel closes it without sending an answer.</summary>
public sealed class OfferPopup : IPopup
{
    /// <summary>
    /// Control ids inside view 43000.
    /// </summary>
    public const int ViewId = 43000;
    private const int Cancel = 43001;
    private const int Accept = 43002;
    private const int Reject = 43003;
    private const int List = 43005;
    private readonly UiApp _app;
    private readonly GameSession _session;
    private readonly TreatyOfferRow? _treaty;
    private readonly TradePackage? _package;

    /// <summary>The incoming-treaty variant: the one-clause summary above the buttons.</summary>
    public OfferPopup(UiApp app, GameSession session, TreatyOfferRow treaty)
        : this(app, session)
    {
        // Handle uses this to tell a treaty answer from a trade answer. The list shows a new row
        // built from the sender and state.
        _treaty = treaty;
        ViewWindow window = Window;
        window.Get<ListBoxPane>(List).Add(new TreatyOfferRow(treaty.From, treaty.State));
    }

    /// <summary>The trade variant: what the proposer asks for and what they offer in exchange, each
    /// half followed by its caption.</summary>
    public OfferPopup(UiApp app, GameSession session, TradePackage package)
        : this(app, session)
    {
        _package = package;
        List<ListRow> rows = [];
        string host = package.Proposer.Name;
        StringTable strings = app.Assets.Strings;
        AddItems(rows, package.Asked);
        if (!package.IsGift)
        {
            // The caption after the asked half: entry 0 for a demand, entry 1 otherwise. A gift
            // asks nothing, so it gets no caption.
            rows.Add(Caption(host + strings.Get(new(83, package.IsDemand ? 0 : 1))));
        }

        AddItems(rows, package.Offered);
        if (!package.IsDemand)
        {
            // The caption after the offered half: entry 2 for a gift, entry 3 otherwise. A demand
            // offers nothing, so it gets no caption.
            rows.Add(Caption(host + strings.Get(new(83, package.IsGift ? 2 : 3))));
        }

        // The rows go into the pane last to first.
        ListBoxPane pane = Window.Get<ListBoxPane>(List);
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            pane.Add(rows[i]);
        }
    }

    private OfferPopup(UiApp app, GameSession session)
    {
        _app = app;
        _session = session;
        // Centres the window on the classic screen. A 300-wide base on a 640-wide screen sits at x
        // 170.
        WidgetBase baseWidget = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        Window = new(app.Assets, ViewId, app.PaletteIndex, ViewId, null,
            (app.ClassicWidth - baseWidget.Width) / 2, (app.ClassicHeight - baseWidget.Height) / 2);
    }

    public ViewWindow Window { get; }

    /// <summary>A caption row naming what a half of the deal is.</summary>
    private static CaptionRow Caption(string text)
        => new(text, 25, 22);

    /// <summary>Every item a half of a deal holds, as the rows the pop-up shows: planets, techs and
    /// ships by id, then the credits and the star map.</summary>
    private void AddItems(List<ListRow> rows, TradeHalf half)
    {
        Game game = _session.Game;
        // The second argument is the item kind: 0 planet, 4 tech, 1 ship, 2 credits, 3 star map.
        rows.AddRange(half.Planets.Select(id => new TradeItemRow(game, 0, id)));
        rows.AddRange(half.Techs.Select(id => new TradeItemRow(game, 4, id)));
        rows.AddRange(half.Ships.Select(id => new TradeItemRow(game, 1, id)));
        // Zero or negative credits add no row. The credits row carries the amount where the others
        // carry an id.
        if (half.Credits > 0)
        {
            rows.Add(new TradeItemRow(game, 2, half.Credits));
        }

        if (half.Map)
        {
            // The map has no id, so -1 stands in its place.
            rows.Add(new TradeItemRow(game, 3, -1));
        }
    }

    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            case Cancel:
                return true;                 // close without answering
            case Accept or Reject:
                // A treaty reply carries the answer as 1 or 0, a trade answer as a bool.
                bool accepted = message.Message == Accept;
                _ = _session.Game;
                // Each public constructor sets only one of _treaty and _package.
                if (_treaty is { } treaty)
                {
                    _app.GameEvents(_session.Send(new TreatyReplyCommand(_session.Local.Index, treaty.From.Index, treaty.State,
                        accepted ? 1 : 0)));
                }
                else if (_package is { } deal)
                {
                    // The deal's terms go back as they came, with the answer.
                    _app.GameEvents(_session.Send(new TradeAnswerCommand(_session.Local.Index, deal.Proposer.Index,
                        TradeTerms.Of(deal.Offered), TradeTerms.Of(deal.Asked), accepted)));
                }

                // Either answer also closes the pop-up, the same way Cancel does.
                return true;
        }

        // Any other message is left unhandled here.
        return false;
    }

    public bool Key(UiKey key)
        => false;
}
