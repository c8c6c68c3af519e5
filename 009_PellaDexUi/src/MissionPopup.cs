/*
 * Shows a spy mission picker for one target player, in a window built from a view resource and
 * centered on the classic screen. The category picks a row of the subcategory table, which sets
 * which buttons are enabled and what they say. PickSub and PickLevel record the choice, set the
 * buttons' pressed state and redraw the cost line through ShowCost. PickSub also redraws the
 * description. Handle sends an AddMissionCommand built from the current kind and level when Run
 * arrives.
 */
using System.Globalization;
using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui;

/// <summary>Spy mission picker for a target player.</summary>
public sealed class MissionPopup : IPopup
{
    public const int ViewId = 40000;

    private const int Run = 40001;
    private const int Cancel = 40002;
    private const int FirstSub = 40003;
    private const int FirstLevel = 40006;
    private const int Description = 40009;
    private const int CostLine = 40011;
    private const int Title = 40012;

    // Per category, each subcategory slot holds the mission kind sent with the command (-1 for an empty slot) and its button text index.
    private static readonly (int Kind, int Text)[][] _subs =
    [
        [(0, 3), (8, 4), (7, 10)],
        [(4, 6), (5, 7), (-1, 2)],
        [(1, 3), (2, 5), (-1, 2)],
        [(3, 8), (6, 9), (-1, 2)]
    ];

    /// <summary>
    /// Indexed by mission kind (0–8) to give the description's index in string list 80.
    /// </summary>
    private static readonly int[] _descriptions = [1, 6, 7, 8, 4, 5, 9, 3, 2];

    private readonly UiApp _app;
    private readonly GameSession _session;
    private readonly Player _target;
    private readonly int _category;
    private int _sub;
    private int _level;

    public MissionPopup(UiApp app, GameSession session, Player target, int category)
    {
        app.Assets.Cursor.Show(MouseCursor.Arrow);
        _app = app; _session = session; _target = target; _category = category;
        // The view's base geometry centers the window; for example, a classic width of 320 and a
        // view width of 200 put the left edge at 60.
        var geometry = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        Window = new(app.Assets, ViewId, app.PaletteIndex, ViewId, null,
            (app.ClassicWidth - geometry.Width) / 2, (app.ClassicHeight - geometry.Height) / 2);

        // The title comes from list 15000 at index 38 plus the category, so category 2 reads index
        // 40.
        Window.Get<TextLinePane>(Title).Text = app.Assets.Strings.Get(new(List: 15000, Index: 38 + category));
        for (int i = 0; i < 3; i++)
        {
            var (kind, text) = _subs[category][i];
            var button = Window.Get<ButtonPane>(FirstSub + i);
            button.TextIndex = text;
            // A slot whose kind is -1 leaves its button disabled.
            button.Enabled = kind >= 0;
        }
        PickLevel(0);
        // PickLevel runs before PickSub, so _level is set before PickSub shows the cost.
        PickSub(0);
        // Run is enabled only while both players are active and their treaty level is above none.
        Window.Get(Run).Enabled = Contact;
    }

    public ViewWindow Window { get; }
    /// <summary>
    /// Looks up the current category row and subcategory column; category 1, subcategory 1 gives
    /// kind 5.
    /// </summary>
    public int Kind => _subs[_category][_sub].Kind;
    public int Level => _level;
    private Player Local => _session.Local;

    // Missions require diplomatic contact.
    private bool Contact => !Local.Eliminated && !_target.Eliminated && Local.Treaties[_target.Index].Level() != Treaty.None;

    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            // Run and Cancel return true. Subcategory and level clicks return false.
            case Run:
                _session.Send(new AddMissionCommand(Local.Index, _target.Index, Kind, _level));
                return true;

            case Cancel:
                return true;

            default:
                // Ids 40003–40005 map to subcategories 0–2, so 40004 selects 1. Ids 40006–40008
                // map to levels 0–2 in the same way.
                if (message.Message is >= FirstSub and < FirstLevel) { PickSub(message.Message - FirstSub); return false; }
                if (message.Message is >= FirstLevel and < Description) { PickLevel(message.Message - FirstLevel); return false; }
                return false;
        }
    }

    public bool Key(UiKey key) => false;

    private void PickSub(int sub)
    {
        _sub = sub;
        // Only the chosen button stays pressed, so the three behave as one choice.
        for (int i = 0; i < 3; i++) Window.Get<ButtonPane>(FirstSub + i).Pressed = i == sub;
        var rows = Window.Get<ListBoxPane>(Description);
        rows.Clear();
        // The description is shown only once contact has been made.
        if (Contact) rows.Add(new CaptionRow(_app.Assets.Strings.Get(new(List: 80, Index: _descriptions[Kind])), 25, 22));
        ShowCost();
    }

    private void PickLevel(int level)
    {
        _level = level;
        for (int i = 0; i < 3; i++) Window.Get<ButtonPane>(FirstLevel + i).Pressed = i == level;
        ShowCost();
    }

    private void ShowCost()
    {
        // The create and cancel costs depend on kind, level, and whether the local species is the
        // Spy species.
        var (createCost, cancelCost) = SpyMission.Preview(Kind, _level, Local.Species.Is(Species.Spy));
        var strings = _app.Assets.Strings;
        Window.Get<TextLinePane>(CostLine).Text = createCost.ToString(CultureInfo.InvariantCulture) + strings.Get(new(List: 104, Index: 7))
            + cancelCost.ToString(CultureInfo.InvariantCulture) + strings.Get(new(List: 104, Index: 4)) + strings.Get(new(List: 104, Index: 8));
    }
}
