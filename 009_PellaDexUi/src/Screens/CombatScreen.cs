using PellaDex.Data.Views;
using PellaDex.Ui.Battle;
using PellaDex.Ui.Widgets;
using PellaDex.Sim;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Commands;

namespace PellaDex.Ui.Screens;

/// <summary>The battle window (class 24000): the field view around the ship sprites and projectiles, the
/// minimap, the empire flags and the order buttons.</summary>
public sealed class CombatScreen : Screen
{
    public const int ViewId = 24000;
    public const int PaletteIndex = 5;
    private const int Field = 24001, BarPicture = 24002, Minimap = 24003, Prompt = 24004;
    private const int FirstCommand = 24100, FormationControls = 24103, Escort = 24105, FighterControls = 24106,
        Retreat = 24107, FirstFighterCommand = 24108, FirstFormation = 24112, LastCommand = 24115;
    private const int Auto = 24150, Controls = 24151, FirstFlag = 24501, Flags = 8;

    private const byte Off = 17, On = 18;

    private readonly GameSession _session;
    private readonly BattleFieldPane _field;
    private bool _fighterPage, _formationPage;
    private bool _auto;
    private string _savedPrompt = "";

    public override WideLayout WideAt { get; } = new WideLayout(
        [(191, 2)],
        [(363, 428, 52), (456, 476, 15)],
        null, 52, false, null, null);

    public CombatScreen(UiApp app) : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(50);
        _session = app.Session ?? throw new InvalidOperationException("The battle window needs a game.");
        _field = Window.Get<BattleFieldPane>(Field);
        _field.Session = _session;
        _field.KeyStep = app.Preferences.Get("CombatKeyScroll");
        // Orders go out tagged with the local player's index, so the simulation can tell whose
        // fleet they are for.
        _field.Send = order => _session.Send(new BattleOrderCommand(_session.Local.Index, order));
        var map = Window.Get<BattleMinimapPane>(Minimap);
        map.Session = _session;
        map.Field = _field;
        Open();
        SetBar(_session.CombatControls);
        app.Sound.Play(33400);

        // Discard the opening messages so an idle click does not fire a command.
        Window.TakeMessages().ToList();
    }

    /// <summary>
    /// Only the field and bar-picture classes get custom panes here; every other class returns
    /// null.
    /// </summary>
    private static Pane? MakePanel(ViewNode node, int left, int top) => node.ClassId switch
    {
        Field => new BattleFieldPane(node, left, top),
        BarPicture => new BattleMinimapPane(node, left, top),
        _ => null,
    };

    /// <summary>Attaches the first battle, centres on the local side and resets the flags and the order buttons.</summary>
    private void Open()
    {
        // Only the first battle is shown; Tick calls this again when one appears after the window
        // opened with none.
        var battle = _session.Game.Battles.FirstOrDefault();
        _field.Attach(battle);
        _fighterPage = false;
        _formationPage = false;
        Window.Get(Auto).Enabled = battle != null;
        _auto = battle?.AutoEngaged ?? false;
        Window.Get<ButtonPane>(Auto).Color = _auto ? On : Off;
        _field.CenterOnLocalSide();
        ShowFlags(battle);
        Pages(0);
    }

    /// <summary>The eight banner flags along the top show the empires in this battle, in order.</summary>
    private void ShowFlags(PellaDex.Sim.Combat.Battle? battle)
    {
        // Commander slots 0–15 are scanned, skipping any slot at or past the player count so the
        // Players lookup stays in range.
        var present = battle == null ? new List<int>()
            : Enumerable.Range(0, 16).Where(p => battle.Commanders[p] != null
                && p < _session.Game.Players.Count).ToList();
        for (int i = 0; i < Flags; i++)
        {
            var flag = Window.Get<PicturePane>(FirstFlag + i);
            flag.Set = ImageSet.Empire;
            // Only the first eight empires present get flags; the remaining flags are cleared to
            // picture 0.
            flag.Picture = i < present.Count ? _session.Game.Players[present[i]].Flag + 1000 : 0;
        }
    }

    /// <summary>The widen move: the flags and the order buttons shift right by the extra width.</summary>
    protected override void Widened(int extra, int extraHeight)
    {
        // Shifts all 16 order-button ids, 24100 to 24115. Panes with no original placement are
        // left where they are.
        foreach (int id in Enumerable.Range(FirstFlag, Flags).Concat(Enumerable.Range(FirstCommand, 16)))
        {
            var pane = Window.Get(id);
            if (pane.Original is var (left, top, width, height))
                pane.Place(left + extra, top, width, height);
        }
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            // The order buttons switch the main area to that command.
            case FirstCommand: _field.SetMode(1); break;
            case FirstCommand + 1: _field.SetMode(4); break;
            case FirstCommand + 2: _field.SetMode(3); break;
            case FormationControls: FormationPage(!_formationPage); break;
            case FirstCommand + 4: _field.SetMode(2); break;
            case FighterControls: FighterPage(!_fighterPage); break;
            case Retreat: _field.SetMode(13); break;
            // The fighter commands.
            case >= FirstFighterCommand and <= FirstFighterCommand + 3:
                FighterPage(false);
                // Maps 24108–24111 to modes 5–8.
                _field.SetMode(5 + message.Message - FirstFighterCommand);
                break;
            // The formation commands.
            case >= FirstFormation and <= LastCommand:
                FormationPage(false);
                // Maps 24112–24115 to modes 9–12.
                _field.SetMode(9 + message.Message - FirstFormation);
                break;
            // Small prompts when a command is moused over.
            case 3001: Help(message.Value); break;
            case 3002: Window.Get<WrappedTextPane>(Prompt).Text = _savedPrompt; break;
            // Drop the prompt and show the order buttons for the given selection.
            case 1021: _savedPrompt = ""; Pages(message.Value); break;
            case 1022: ShowPrompt(message.Value); break;
            // Auto battle: toggle it.
            case 24150:
                // With no battle attached the toggle does nothing. Tick overwrites _auto from the
                // battle's own flag, so the battle's state wins.
                if (_field.Battle == null) break;
                _auto = !_auto;
                Window.Get<ButtonPane>(Auto).Color = _auto ? On : Off;
                _savedPrompt = "";
                _field.SetMode(14);
                break;
            // Controls: show and hide the bar along the bottom.
            case 24151:
                SetBar(!_session.CombatControls);
                // SetBar disables every order button, so Pages has to re-enable them for the
                // current selection.
                Pages(_field.Selection.Count);
                // Pages blanks the prompt, so the saved one is put back.
                Window.Get<WrappedTextPane>(Prompt).Text = _savedPrompt;
                break;
        }
    }

    public override void Tick(long now)
    {
        var battles = _session.Game.Battles;
        // When the battle ends, the screen goes back to the sector display and returns before
        // touching the stale battle.
        if (_field.Battle != null && !battles.Contains(_field.Battle)) { App.Switch(ScreenMode.SectorDisplay); return; }
        if (_field.Battle == null && battles.Count > 0) Open();
        var b = _field.Battle;
        if (b != null && b.AutoEngaged != _auto)
        {
            _auto = b.AutoEngaged;
            Window.Get<ButtonPane>(Auto).Color = _auto ? On : Off;
        }
        Window.SetFocus(_field, now);
    }

    /// <summary>Shows or hides the order bar along the bottom: the picture, the minimap, the prompt box and the
    /// buttons; the battle view then grows into the freed space.</summary>
    private void SetBar(bool shown)
    {
        _session.CombatControls = shown;
        foreach (int id in new[] { BarPicture, Minimap, Prompt })
            Window.Get(id).Visible = Window.Get(id).Enabled = shown;
        for (int id = FirstCommand; id <= LastCommand; id++)
        {
            var pane = Window.Get(id);
            // All buttons start disabled; only Pages enables them.
            pane.Visible = shown && id < FirstFighterCommand; // The buttons, but not the fighter commands
            pane.Enabled = false;
        }
        _field.SetHeight(shown ? 335 : 423);                      // The bottom edge of the battle view
        Window.Get<ButtonPane>(Controls).Color = shown ? On : Off;
    }

    /// <summary>Shows the first page of the order buttons for a selection of the given size; nothing happens while
    /// the bar is hidden and no other page is open.</summary>
    private void Pages(int count)
    {
        // Any open fighter or formation page is always closed, even while the bar is hidden.
        if (!_fighterPage && !_formationPage && !_session.CombatControls) return;
        _fighterPage = false;
        _formationPage = false;
        for (int id = FirstCommand; id <= LastCommand; id++) Show(id, false);

        if (count > 0)
            for (int id = FirstCommand; id <= Retreat; id++)
                Show(id, id != FighterControls && (count > 1 || id != FormationControls));

        // Only the low byte of the total counts, so 256 operational fighters read as 0.
        int fighters = Enumerable.Sum(_field.Selection, s => s.Ship.Fighters.Sum(b => b.Operational)) & 0xff;
        Show(FighterControls, fighters != 0);                     // One fighter bay is enough to command
        Window.Get<WrappedTextPane>(Prompt).Text = "";
    }

    private void Show(int id, bool shown) => Window.Get(id).Visible = Window.Get(id).Enabled = shown;

    /// <summary>Shows or hides the fighter-command or formation page in place of the order buttons.</summary>
    private void Page(int first, bool open)
    {
        // Closing a page restores the buttons for the current selection; opening one hides them all
        // and shows just its four.
        if (!open) { Pages(_field.Selection.Count); return; }
        for (int id = FirstCommand; id <= LastCommand; id++) Show(id, !open);
        for (int id = first; id < first + 4; id++) Show(id, open);
    }

    private void FighterPage(bool open) { _fighterPage = open; Page(FirstFighterCommand, open); }

    private void FormationPage(bool open) { _formationPage = open; Page(FirstFormation, open); }

    /// <summary>The prompt shown while a command mode is active.</summary>
    private void ShowPrompt(int mode)
    {
        // Any active mode other than 0 closes open pages.
        if (mode != 0) Pages(0);
        // Modes 1–6 pick prompt strings 0, 1, 2, 3, 5, 6; modes 9–12 share string 4; any other
        // mode clears the prompt.
        _savedPrompt = (mode switch
        {
            1 => 0,
            2 => 1,
            3 => 2,
            4 => 3,
            5 => 5,
            6 => 6,
            >= 9 and <= 12 => 4,
            _ => (int?)null,
        } is { } i ? App.Assets.Strings.Get(new TextRef(25001, i)) : "");
        Window.Get<WrappedTextPane>(Prompt).Text = _savedPrompt;
    }

    /// <summary>The prompt shown when a command button is moused over.</summary>
    private void Help(int id)
    {
        // Order buttons take help strings 0–15, auto battle 16, controls 17. Help shows only when
        // the button is shown.
        int? i = id is >= FirstCommand and <= LastCommand ? id - FirstCommand
            : id switch { 24150 => 16, 24151 => 17, _ => null };
        if (i is { } help && Window.Get(id).Shown)
            Window.Get<WrappedTextPane>(Prompt).Text = App.Assets.Strings.Get(new TextRef(25002, help));
    }
}
