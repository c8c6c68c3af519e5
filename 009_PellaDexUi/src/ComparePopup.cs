using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui;

/// <summary>The empires compared (view 42000): one history statistic over the years, a line for each
/// empire switched on by its flag button; the arrows step through the ten statistics.</summary>
public sealed class ComparePopup : IPopup
{
    public const int ViewId = 42000;
    /// <summary>The plain panel class the graph is laid out as.</summary>
    private const int GraphClass = 8040;
    private const int Done = 42001;
    private const int Graph = 42002;
    private const int Previous = 42003;
    private const int Next = 42004;
    /// <summary>The flag toggles, one an empire, in player order.</summary>
    private const int FirstEmpire = 42010;

    public ComparePopup(UiApp app, GameSession session)
    {
        app.Assets.Cursor.Show(50);
        WidgetBase frame = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        Window = new ViewWindow(app.Assets, ViewId, app.PaletteIndex, ViewId,
            (node, left, top) => node.ClassId == GraphClass ? new HistoryGraphPane(node, left, top) : null,
            (app.ClassicWidth - frame.Width) / 2, (app.ClassicHeight - frame.Height) / 2);
        var graph = Window.Get<HistoryGraphPane>(Graph);
        graph.Game = session.Game;
        var players = session.Game.Players;
        for (int index = 0; index < HistoryGraphPane.Players; index++)
        {
            // Empires past the game's count, or past the view's buttons, have no toggle.
            if (Window.Layout.Find(FirstEmpire + index) is null)
                continue;
            var toggle = Window.Get<EmpireTogglePane>(FirstEmpire + index);
            toggle.Visible = index < players.Count;
            if (index >= players.Count)
                continue;
            toggle.Player = players[index];
            toggle.Viewer = session.Local;
            // Every empire's line starts shown.
            toggle.Set(true);
            graph.Show(index, true);
        }
    }

    public ViewWindow Window { get; }

    private HistoryGraphPane Graph_ => Window.Get<HistoryGraphPane>(Graph);

    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            case Done: return true;
            case Previous or Next: Graph_.Step(message.Message == Next ? 1 : -1); return false;
            case >= FirstEmpire and < FirstEmpire + HistoryGraphPane.Players:
                Graph_.Show(message.Message - FirstEmpire, message.Value != 0);
                return false;
            default: return false;
        }
    }

    public bool Key(UiKey key) => key == UiKey.Escape;
}
