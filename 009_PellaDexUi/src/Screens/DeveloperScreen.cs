/*
 * Lists every player of the session in a list box and selects the first. A click on one of the
 * cheat buttons sends a cheat command for the selected player, using the button's offset from the
 * first button as the cheat value.
 */
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>The cheat window (class 27000): one empire and what to give it. The buttons map in order onto
/// <see cref="Cheat"/>.</summary>
public sealed class DeveloperScreen : Screen
{
    public const int ViewId = 27000;
    public const int PaletteIndex = 5;
    private const int PlayerList = 27001, FirstButton = 27003, LastButton = 27013;

    private readonly GameSession _session;
    /// <summary>
    /// Each row is paired with its player's index, so the selection, matched by reference, maps
    /// back to a player.
    /// </summary>
    private readonly List<(CaptionRow Row, int Player)> _rows = new();

    public DeveloperScreen(UiApp app) : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId))
    {
        app.Assets.Cursor.Show(50);
        _session = app.Session ?? throw new InvalidOperationException("The cheat window needs a game.");
        var list = Window.Get<ListBoxPane>(PlayerList);
        foreach (var player in _session.Game.Players)
        {
            var row = new CaptionRow(player.Name, 0x09, 0xff);
            _rows.Add((row, player.Index));
            list.Add(row);
        }
        // With no players, FirstOrDefault gives a default tuple whose Row is null.
        list.Select(_rows.FirstOrDefault().Row);

        app.Sound.Play(37700);
        Window.TakeMessages().ToList();
    }

    public override void Handle(UiMessage message, long now)
    {
        // Only buttons 27003 to 27013 act; for example, 27005 becomes cheat value 2.
        if (message.Message is < FirstButton or > LastButton) return;
        var picked = Window.Get<ListBoxPane>(PlayerList).Selected;
        var player = _rows.FirstOrDefault(r => ReferenceEquals(r.Row, picked));
        // Nothing is sent if no row matches the selection.
        if (player.Row == null) return;

        App.GameEvents(_session.Send(new CheatCommand(player.Player, (Cheat)(message.Message - FirstButton))));
    }
}
