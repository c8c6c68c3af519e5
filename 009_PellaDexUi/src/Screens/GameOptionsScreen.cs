/*
 * Runs the options window built from view 32000, where a row of icons picks which one of five
 * panel groups is visible, and each panel's handlers save, load or delete saved games, step
 * through or edit the local player's plans by sending session commands, or write check box and
 * spinner values back to preferences. The constructor fills the widgets from preferences, pauses a
 * local game that is running, opens on the options panel and throws away the messages that set-up
 * queued. Closed lifts the pause only when this window set it. Most handled messages end in
 * Enables, which decides which buttons can be pressed from the plan slot, the list selections and
 * the session state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Data;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>
/// The icon-bar options window: save and load the game, edit presets and plans,
/// change the volumes, and tweak the user options. A local game is held paused
/// while the window is up; the pause flag dies with the window.
/// </summary>
public sealed class GameOptionsScreen : Screen
{
    public const int ViewId = 32000;

    public const int PaletteIndex = 12;

    private const int LoadIcon = 32001;
    private const int SaveIcon = 32002;
    private const int OptionsIcon = 32003;
    private const int NewGameIcon = 32004;
    private const int QuitIcon = 32005;
    private const int VolumesIcon = 32006;
    /// <summary>
    /// Each icon's label id is its icon id plus six (LoadIcon 32001 pairs with 32007), which
    /// LabelColor(id + 6) relies on; ResetLabels clears ids 32007 to 32012.
    /// </summary>
    private const int FirstIconLabel = 32007;

    private const int PlanName = 32013;
    private const int SaveName = 32014;
    private const int Version = 32015;

    // The profiles panel.
    private const int ProfileGroup = 32020;
    private const int PlanList = 32021;
    private const int PreviousPlan = 32023;
    private const int NextPlan = 32024;
    private const int CreatePlan = 32025;
    private const int DeletePlan = 32026;
    private const int PlansDone = 32027;

    // The volumes panel.
    private const int VolumesGroup = 32030;
    private const int FirstSlider = 32031;

    // The load panel.
    private const int LoadGroup = 32040;
    private const int LoadButton = 32042;
    private const int DeleteSave = 32043;
    private const int LoadList = 32044;
    /// <summary>
    /// This id is the load list's id plus 100, and Handle treats it the same as LoadButton.
    /// </summary>
    private const int LoadActivated = 32144;

    // The save panel.
    private const int SaveGroup = 32045;
    private const int SaveButton = 32047;
    private const int SaveList = 32048;

    // The options panel.
    private const int OptionsGroup = 32050;
    private const int EditProfiles = 32051;
    private const int FirstCheck = 32052;
    private const int FirstSpinner = 32056;

    private const byte Highlight = 14;
    private const byte Plain = 254;

    private const string OriginalVersion = "v1.072";

    /// <summary>
    /// A pane whose original rectangle straddles this x position is moved by Widened.
    /// </summary>
    private const int WideColumn = 440;

    public override WideLayout WideAt { get; } = new(
        [(WideColumn, 15)],
        [(25, 475, 15)],
        null, 15, false);

    /// <summary>
    /// _checks and _spinners are indexed in parallel with the controls at FirstCheck + i,
    /// FirstSpinner + i and FirstSlider + i, so each array must keep three entries to match the
    /// ranges in Handle.
    /// </summary>
    private static readonly string[] _checks = ["PlaySurfaceAnim", "PlayMovies", "AutoSaveGame"];
    private static readonly string[] _spinners = ["GameSpeed", "CombatKeyScroll", "CombatScroll"];

    /// <summary>
    /// ShowPanel makes exactly one of these groups visible and hides the other four.
    /// </summary>
    private static readonly int[] _groups = [ProfileGroup, VolumesGroup, LoadGroup, SaveGroup, OptionsGroup];

    private readonly GameSession? _session;
    /// <summary>
    /// Set only when the constructor paused the clock, so a game that was already paused stays
    /// paused after Closed.
    /// </summary>
    private readonly bool _paused;

    /// <summary>
    /// Index into the local player's Plans array. It starts at slot 0.
    /// </summary>
    private int _plan;

    public GameOptionsScreen(UiApp app) : base(app,
        new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId))
    {
        app.Assets.Cursor.Show(50);
        _session = app.Session;

        var preferences = app.Preferences;
        for (int i = 0; i < _checks.Length; i++)
        {
            Window.Get<CheckBoxPane>(FirstCheck + i).Set(preferences.Flag(_checks[i]));
            Window.Get<SpinnerPane>(FirstSpinner + i).Value = preferences.Get(_spinners[i]);
            // The slider loop reuses the check box index, so it reads exactly three sliders, 32031
            // to 32033.
            Window.Get<VolumeSliderPane>(FirstSlider + i).Read(preferences);
        }

        // A local game is paused while the window is up.
        // Remote games run on through the window.
        if (_session is { Clock.Paused: false, Link: null })
        {
            _session.Clock.Paused = true;
            _paused = true;
        }

        ShowPlan();
        ShowPanel(OptionsIcon);
        Window.Get<TextLinePane>(Version).Text = OriginalVersion;
        Enables();
        // ToList forces the lazy sequence to run, which drains the messages queued while the
        // widgets were being filled and discards them.
        Window.TakeMessages().ToList();
    }

    private Player? Local => _session?.Local;

    public int Panel { get; private set; }

    public int PlanSlot => _plan;

    public override void Closed()
    {
        // The clock is released only if this window paused it.
        if (_paused && _session is not null)
            _session.Clock.Paused = false;
    }

    protected override void Widened(int extra, int extraHeight)
    {
        // Yields a pane followed by all its descendants, depth-first with the parent first.
        static IEnumerable<Pane> All(Pane pane)
            => pane.Children.SelectMany(All).Prepend(pane);

        foreach (var pane in All(Window.Root))
        {
            // A panel crossing the column moves with the side holding its middle.
            if (pane.Node.ClassId != 8025)
                continue;
            // Only class 8025 panes that cross the column are moved. For example, left 400 and
            // width 100 puts the middle at 450, which is at or past 440, so the pane shifts by
            // extra. Left 300 and width 200 puts the middle at 400, so it stays put. Width and
            // height never change.
            if (pane.Original is not (int left, int top, int width, int height))
                continue;
            if (left >= WideColumn || left + width <= WideColumn)
                continue;
            pane.Place(left + (left + width / 2 >= WideColumn ? extra : 0),
                top, width, height);
        }
    }

    /// <summary>
    /// Cases that break fall through to Enables. New game, quit and a successful load return early
    /// and skip that refresh.
    /// </summary>
    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            case LoadIcon:
            case SaveIcon:
            case OptionsIcon:
            case VolumesIcon:
            case PlansDone:
            case EditProfiles:
                ShowPanel(message.Message);
                break;

            case NewGameIcon:
                App.NewGame();
                return;

            case QuitIcon:
                App.QuitGame();
                return;

            // A 3001 message highlights the label of the icon named in Value, but only within the
            // six icon ids.
            case 3001:
                if (message.Value is >= LoadIcon and <= VolumesIcon)
                    LabelColor(message.Value + 6, Highlight);
                break;

            // A 3002 message clears every label and highlights the Options label again, whichever
            // panel is showing.
            case 3002:
                ResetLabels();
                LabelColor(OptionsIcon + 6, Highlight);
                break;

            case LoadButton:
            case LoadActivated:
                // With nothing selected, or a row that is not a SaveRow, this only refreshes the
                // buttons. This path does not check Blocked, which only the LoadButton enable
                // does.
                if (Window.Get<ListBoxPane>(LoadList).Selected is not SaveRow loaded)
                    break;
                App.LoadGame(loaded.Name, now);
                return;

            // The when guard means a delete message with no selected save matches no case and goes
            // straight to Enables.
            case DeleteSave when Window.Get<ListBoxPane>(LoadList).Selected is SaveRow save:
                AskToDelete(save.Name);
                break;

            // Picking a row in the save list copies its name into the edit line that Save reads.
            case SaveList when Window.Get<ListBoxPane>(SaveList).Selected is SaveRow save:
                Window.Get<TextEditPane>(SaveName).Text = save.Name;
                break;

            // A 1107 message from the save-name edit line saves just as the button does.
            case 1107 when message.Value == SaveName:
            case SaveButton:
                Save();
                break;

            case NextPlan or PreviousPlan:
                if (Local is { } person)
                {
                    _plan = Game.StepPlan(person, _plan, message.Message == NextPlan ? 1 : -1);
                    ShowPlan();
                }
                break;

            case CreatePlan:
                if (Local is { } copier)
                {
                    // Plans has no free slot when IndexOf finds no null. Otherwise the current
                    // plan is copied into the first free slot under the default name from string
                    // table 100, entry 3, and that slot becomes current.
                    int empty = Array.IndexOf(copier.Plans, null);
                    if (empty < 0)
                        break;
                    _session!.Send(new CopyPlanCommand(copier.Index, _plan, empty,
                        App.Assets.Strings.Get(new TextRef(100, 3))));
                    _plan = empty;
                    ShowPlan();
                }
                break;

            case 1106 when message.Value == PlanName:
                if (Local is { } namer)
                    _session!.Send(new RenamePlanCommand(namer.Index, _plan, Window.Get<TextEditPane>(PlanName).Text));
                break;

            // The guard requires a local player and a used slot, and the deletion itself waits for
            // confirmation.
            case DeletePlan when Local is { } victim && victim.Plans[_plan] is not null:
                AskToDeletePlan(victim);
                break;

            // Ids 32052 to 32054 map onto _checks and ids 32056 to 32058 onto _spinners. The
            // message value is stored as it is.
            case >= FirstCheck and < FirstCheck + 3:
                App.Preferences.Set(_checks[message.Message - FirstCheck], message.Value);
                break;

            case >= FirstSpinner and < FirstSpinner + 3:
                App.Preferences.Set(_spinners[message.Message - FirstSpinner], message.Value);
                break;
        }

        Enables();
    }

    private void ShowPanel(int id)
    {
        Panel = id;
        // PlansDone, OptionsIcon and any other id all show the options group, but Panel keeps the
        // raw id. When id + 6 is not a LabelPane, for example PlansDone + 6, all labels stay
        // plain, because LabelColor ignores other pane types.
        int visible = id switch
        {
            LoadIcon => LoadGroup,
            SaveIcon => SaveGroup,
            VolumesIcon => VolumesGroup,
            EditProfiles => ProfileGroup,
            _ => OptionsGroup,
        };
        foreach (int group in _groups)
            Window.Get(group).Visible = group == visible;
        // The two name edit lines sit outside the groups, so they are shown and hidden here
        // together with their panels.
        Window.Get(SaveName).Visible = visible == SaveGroup;
        Window.Get(PlanName).Visible = visible == ProfileGroup;

        if (visible is LoadGroup or SaveGroup)
            FillSaves();

        ResetLabels();
        LabelColor(id + 6, Highlight);
    }

    private void ResetLabels()
    {
        for (int id = FirstIconLabel; id < FirstIconLabel + 6; id++)
            LabelColor(id, Plain);
    }

    private void LabelColor(int id, byte color)
    {
        if (Window.Get(id) is LabelPane label)
            label.Color = color;
    }

    /// <summary>
    /// Both lists show the saved games.
    /// </summary>
    private void FillSaves()
    {
        // With no save store, both lists are simply cleared.
        var names = App.SaveGames?.Names() ?? Array.Empty<string>();
        foreach (int id in new[] { LoadList, SaveList })
        {
            var list = Window.Get<ListBoxPane>(id);
            list.Clear();
            // Rows are added in reverse order, so names a, b, c appear as c, b, a.
            for (int i = names.Count - 1; i >= 0; i--)  // newest first
                list.Add(new SaveRow(names[i])
                {
                    Warning = App.SaveWarning(names[i]),
                    Blocked = App.SaveBlocked(names[i]),
                });
        }

        // The load list opens on its newest entry.
        var load = Window.Get<ListBoxPane>(LoadList);
        // Only the load list gets a selection. The save list is left unselected.
        load.Select(load.Rows.Count > 0 ? load.Rows[0] : null);
    }

    private void Save()
    {
        // The check with "is not true" treats both false and null as failure and returns without
        // sound or message.
        if (App.SaveGame(Window.Get<TextEditPane>(SaveName).Text) is not true)
            return;
        App.Sound.Play(34900);
        FillSaves();
        App.Tell($"The game was saved as {Window.Get<TextEditPane>(SaveName).Text}.");
    }

    private void AskToDelete(string name)
    {
        var strings = App.Assets.Strings;
        // The prompt is two table strings followed by the save name and a question mark. The
        // deletion and the refill run only inside the confirm callback.
        string message = strings.Get(new TextRef(84, 0))
            + strings.Get(new TextRef(84, 10)) + name + '?';
        App.Confirm(message, () =>
        {
            App.SaveGames?.Delete(name);
            FillSaves();
        });
    }

    private void AskToDeletePlan(Player player)
    {
        var strings = App.Assets.Strings;
        string message = strings.Get(new TextRef(84, 0))
            + strings.Get(new TextRef(84, 11))
            + UiText.PlanName(App.Assets, player, _plan) + '?';
        App.Confirm(message, () =>
        {
            // After the delete is sent, the current slot moves forward with StepPlan, and the
            // callback refreshes the plan view and buttons itself.
            _session!.Send(new DeletePlanCommand(player.Index, _plan));
            _plan = Game.StepPlan(player, _plan, +1);
            ShowPlan();
            Enables();
        });
    }

    private void ShowPlan()
    {
        var list = Window.Get<ListBoxPane>(PlanList);
        // The list is cleared even with no local player, and in that case the name edit keeps its
        // old text.
        list.Clear();
        if (Local is not { } player)
            return;

        // An unused slot shows no name.
        Window.Get<TextEditPane>(PlanName).Text = player.Plans[_plan] is null
            ? string.Empty : UiText.PlanName(App.Assets, player, _plan);
        // An unused slot shows an empty list with nothing selected.
        var entries = player.Plans[_plan] ?? Array.Empty<int>();
        foreach (int entry in entries)
            list.Add(new PlanEntryRow(entry));
        list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
    }

    private void Enables()
    {
        // Deleting needs slot 6 or higher and a used slot. Copying needs at least one null slot.
        // Renaming needs slot 6 or higher.
        var plans = Local?.Plans;
        // The first six slots can be neither renamed nor deleted, and only a
        // used slot may be deleted.
        Window.Get(DeletePlan).Enabled = _plan >= 6
            && plans?[_plan] is not null;

        // Copying needs a free slot.
        Window.Get(CreatePlan).Enabled = plans is not null && Array.IndexOf(plans, null) >= 0;
        Window.Get(PlanName).Enabled = _plan >= 6;

        // Any selection enables DeleteSave, even a blocked save.
        bool chosen = Window.Get<ListBoxPane>(LoadList).Selected is not null;
        // A blocked save cannot be loaded.
        Window.Get(LoadButton).Enabled = Window.Get<ListBoxPane>(LoadList).Selected is SaveRow { Blocked: false };
        Window.Get(DeleteSave).Enabled = chosen;
        // Saving needs a non-empty name and a game that is not in combat. Only the first spinner
        // is locked, and only for a linked session that is not the host.
        Window.Get(SaveButton).Enabled = Window.Get<TextEditPane>(SaveName).Text.Length > 0
            && _session?.Game is not null and not { InCombat: true };

        // Multiplayer takes its settings from the host.
        Window.Get(FirstSpinner).Enabled = _session?.Link is not { IsHost: false };
    }
}
