/*
 * Shows the local player's research on one screen: five spinners that split a share of research
 * among the fields, five slots showing what each field is working on, and a list of the chosen
 * field's techs, filtered to either researchable or known ones. Handle routes each control message
 * by its id to field choice, allocation, starting research, filter toggles, tech links or list
 * selection. Changes that alter the list end in Refill, which rebuilds the rows and keeps or moves
 * the selection, and ShowTech fills the picture, stats, name and description for one tech. Tick
 * polls the game to refresh the points text and to rebuild the list when a tech is learned. The
 * chosen field, filter and sort column live on the session, so reopening the screen restores them.
 */
namespace PellaDex.Ui.Screens;

using System;
using System.Linq;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

/// <summary>The research screen: five research fields with their
/// spinners and slots, and the list of theoretical or developed
/// technologies in the chosen field.</summary>
public sealed class ResearchScreen : Screen
{
    public const int ViewId = 18000;
    public const int PaletteIndex = 2;
    private const int Fields = 5;
    /// <summary>
    /// Tabs, spinners and slots each use a block of Fields consecutive ids (tabs 18001–18005,
    /// spinners 18020–18024, slots 18050–18054), which Handle matches by range and converts back to
    /// a field index by subtraction.
    /// </summary>
    private const int FirstTab = 18001, ResearchButton = 18006, Replace = 18007, Theoretical = 18008, Developed = 18009, FirstSpinner = 18020, FirstSlot = 18050;
    private const int TotalPoints = 18060, Allocated = 18061, TechName = 18062, Description = 18070, Stats = 18071, TechList = 18100, ListActivated = 18101, Picture = 18200, Headings = 18303, Advisor = 18304;
    private const int SortChanged = 1104, TechLink = 1112;

    private readonly GameSession _session;
    private int _field;
    private bool _showKnown;
    private bool _ready;
    /// <summary>
    /// Holds the last game tick divided by 40, so Tick refreshes the points text once per 40-tick
    /// period rather than every frame.
    /// </summary>
    private long _pointsPeriod;
    /// <summary>
    /// Number of known techs when the list was last rebuilt; Tick compares it with the current
    /// count to notice a newly learned tech.
    /// </summary>
    private int _knownCount;

    /// <summary>Opens the Research screen against the running game and
    /// local player, starting on the remembered field.</summary>
    public ResearchScreen(UiApp app)
        : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel, 0, 0))
    {
        app.Assets.Cursor.Show(50);
        _session = app.Session ?? throw new InvalidOperationException("The Research window needs a game.");
        var player = _session.Local;
        var tables = _session.Game.Tables;
        var advisor = Window.Get<AdvisorPortraitPane>(Advisor);
        advisor.Player = player;
        advisor.Role = AdvisorRole.Science;
        advisor.Variant = 1;
        for (int f = 0; f < Fields; f++)
        {
            var spinner = Window.Get<SpinnerPane>(FirstSpinner + f);
            spinner.Value = player.Research[f];
            // Until a change reaches Allocate, each spinner may rise up to 100 over its current
            // value; Allocate then narrows every maximum to the shared remainder.
            spinner.Max = spinner.Value + 100;
            spinner.PercentSuffix = true;
            var slot = Window.Get<ResearchSlotPane>(FirstSlot + f);
            slot.Slot = player.ResearchSlots[f];
            slot.TechById = tables.Tech;
        }
        _field = _session.ResearchField;
        _showKnown = _session.ResearchShowsKnown;
        Window.Get<ButtonPane>(Developed).Pressed = _showKnown;
        Window.Get<ButtonPane>(Theoretical).Pressed = !_showKnown;
        Window.Get<HeaderBarPane>(Headings).Select(_session.ResearchSortColumn);
        Refill();
        for (int f = 0; f < Fields; f++)
            Window.Get<ButtonPane>(FirstTab + f).Pressed = (f == _field);
        RefreshPoints();
        _knownCount = player.KnownTechs.Count;
        _ready = true;
    }

    /// <summary>
    /// Builds the custom panes this screen needs from their class ids; it returns null for any
    /// other id, and for the FirstTab id when the node carries no ByteOptionDetails.
    /// </summary>
    private static Pane? MakePanel(PellaDex.Data.Views.ViewNode node, int left, int top) => node.ClassId switch
    {
        FirstTab => node.Details is PellaDex.Data.Views.ByteOptionDetails b ? new ResearchSlotPane(node, left, top, b) : null,
        9002 => new TechPicturePane(node, left, top),
        18002 => new TechStatsPane(node, left, top),
        19800 => new AdvisorPortraitPane(node, left, top),
        _ => null,
    };

    private Player Local => _session.Local;
    private ListBoxPane List => Window.Get<ListBoxPane>(TechList);
    /// <summary>
    /// Being non-null lets Screen.Widen grow the window and then call Widened.
    /// </summary>
    public override WideLayout? WideAt { get; } = new(172, 3);

    protected override void Widened(int extra, int extraHeight)
    {
        var stats = Window.Get(Stats);
        var picture = Window.Get(Picture);
        var name = Window.Get(TechName);
        // Moves stats right by the extra width and centres the picture under the name, clamped
        // between its original left and rightLimit, which keeps the original gap to the stats
        // pane; e.g. sl=300, pl=150, pw=100, extra=60 gives a gap of 50 and rightLimit 210, so a
        // centred 240 becomes 210.
        if (stats.Original is var (sl, st, sw, sh) && picture.Original is var (pl, pt, pw, ph))
        {
            stats.Place(sl + extra, st, sw, sh);
            int centered = name.Left + name.Width / 2 - pw / 2;
            int rightLimit = sl + extra - (sl - pl - pw) - pw;
            picture.Place(Math.Max(pl, Math.Min(centered, rightLimit)), pt, pw, ph);
        }
    }

    public override void Handle(UiMessage message, long now)
    {
        int id = message.Message;
        if (id is >= FirstTab and < FirstTab + Fields)
        {
            ChooseField(id - FirstTab);
        }
        else if (id == ResearchButton)
        {
            Research(List.Selected as TechRow);
        }
        else if (id == Replace)
        {
            if (!Local.Eliminated)
                App.Open(new GovernorPopup(App, _session, 0));
        }
        else if (id is Theoretical or Developed)
        {
            _showKnown = (id == Developed);
            _session.ResearchShowsKnown = _showKnown;
            // Releases the opposite filter button so the two stay mutually exclusive.
            Window.Get<ButtonPane>(id == Developed ? Theoretical : Developed).Pressed = false;
            Refill();
        }
        else if (id is >= FirstSpinner and < FirstSpinner + Fields)
        {
            // message.Value carries the spinner's new value.
            Allocate(id - FirstSpinner, message.Value);
        }
        else if (id is >= FirstSlot and < FirstSlot + Fields)
        {
            // Highlights only the clicked slot and clears the other four.
            for (int f = 0; f < Fields; f++)
                Window.Get<ResearchSlotPane>(FirstSlot + f).Highlighted = (FirstSlot + f == id);
        }
        else if (id == TechLink)
        {
            JumpToTech(message.Value);
        }
        else if (id == TechList)
        {
            ShowTech((List.Selected as TechRow)?.Tech);
        }
        else if (id == ListActivated)
        {
            // The activated row index comes from the message, so it is checked against the current
            // row count before use.
            if (message.Value >= 0 && message.Value < List.Rows.Count)
                Research(List.Rows[message.Value] as TechRow);
        }
        else if (id == SortChanged)
        {
            _session.ResearchSortColumn = Window.Get<HeaderBarPane>(Headings).Selected;
        }
    }

    public override void Tick(long now)
    {
        // Integer division groups ticks into periods: ticks 0–39 give 0, ticks 40–79 give 1.
        long point = _session.Game.Tick / 40;
        if (point != _pointsPeriod)
        {
            _pointsPeriod = point;
            RefreshPoints();
        }
        if (Local.KnownTechs.Count != _knownCount)
        {
            _knownCount = Local.KnownTechs.Count;
            Refill();
        }
    }

    private void ChooseField(int field)
    {
        // Choosing the current field changes nothing; ChooseField only releases the old tab, so
        // callers press the new one.
        if (field == _field)
            return;
        Window.Get<ButtonPane>(FirstTab + _field).Pressed = false;
        _field = field;
        _session.ResearchField = field;
        Refill();
    }

    private void Allocate(int field, int value)
    {
        if (!_ready)
            return; // creating the spinners reports their values
        var spinners = Enumerable.Range(0, Fields).Select(f => Window.Get<SpinnerPane>(FirstSpinner + f)).ToList();
        // The spinners share one hundred points: each may grow only
        // into what the other four leave over.
        int others = 100 - spinners.Sum(s => s.Value);
        foreach (var spinner in spinners)
            spinner.Max = spinner.Value + others;
        _session.Send(new AllocationCommand(Local.Index, field, value));
    }

    private void Research(TechRow? row)
    {
        if (row == null || Local.Eliminated)
            return;
        // Skips techs that cannot be researched now or are already under research in some slot.
        if (!Game.Researchable(Local, row.Tech) || Game.BeingResearched(Local, row.Tech.Id))
            return;
        // An occupied slot is stopped first, so that the stop command is sent before the new
        // research command for the same field.
        if (Local.ResearchSlots[_field].Tech != -1)
            _session.Send(new StopResearchCommand(Local.Index, _field));
        _session.Send(new ResearchCommand(Local.Index, row.Tech.Id, _field));
        // Updates the display at once instead of waiting for the next tick period or known-tech
        // change.
        RefreshPoints();
        Refill();
    }

    private void JumpToTech(int tech)
    {
        // Links always land in the theoretical view, so the developed filter is switched off and
        // the list is rebuilt first.
        if (_showKnown)
        {
            _showKnown = false;
            _session.ResearchShowsKnown = false;
            Window.Get<ButtonPane>(Developed).Pressed = false;
            Window.Get<ButtonPane>(Theoretical).Pressed = true;
            Refill();
        }
        var info = _session.Game.Tables.Tech(tech);
        // The field is taken from the tech's table entry, and its tab is pressed because
        // ChooseField does not press it.
        ChooseField(info.ResearchField);
        Window.Get<ButtonPane>(FirstTab + _field).Pressed = true;
        // The lookup finds no row when the linked tech is not in the rebuilt list.
        List.Select(List.Rows.OfType<TechRow>().FirstOrDefault(r => r.Tech.Id == tech));
        ShowTech(info);
    }

    private void ShowTech(TechInfo? tech)
    {
        if (tech == null)
            return;
        Window.Get<TechPicturePane>(Picture).Tech = tech;
        Window.Get<TechStatsPane>(Stats).TechId = tech.Id;
        for (int f = 0; f < Fields; f++)
            Window.Get<ResearchSlotPane>(FirstSlot + f).Highlighted = Local.ResearchSlots[f].Tech == tech.Id;
        var strings = App.Assets.Strings;
        var description = Window.Get<WrappedTextPane>(Description);
        // Text entries are keyed by 100000 plus the tech id, with index 0 the name and 1 the
        // description, e.g. id 42 uses 100042; kinds 1 to 10 get an empty description.
        description.Text = tech.Kind is >= 1 and <= 10 ? "" : strings.Get(new TextRef(100000 + tech.Id, 1));
        Window.Get<WrappedTextPane>(TechName).Text = strings.Get(new TextRef(100000 + tech.Id, 0));
    }

    private void Refill()
    {
        var list = List;
        // The selected tech's id is taken before Clear so the same tech can be selected again
        // after the rebuild.
        int? picked = (list.Selected as TechRow)?.Tech.Id;
        list.Clear();
        foreach (var tech in _session.Game.Tables.Techs.Where(t => t.ResearchField == _field))
        {
            bool known = Local.Knows(tech.Id);
            // The developed view lists known techs; the theoretical view lists those
            // Game.Researchable accepts.
            bool wanted = _showKnown ? known : Game.Researchable(Local, tech);
            if (!wanted)
                continue;
            list.Add(new TechRow(tech, Game.ResearchCostFor(Local, tech), known, Game.BeingResearched(Local, tech.Id)).Named(App.Assets));
        }
        // Keeps the earlier selection when that tech is still listed; otherwise the first row is
        // selected and shown, and an empty list leaves the detail panes as they were.
        if (list.Rows.OfType<TechRow>().FirstOrDefault(r => r.Tech.Id == picked) is { } row)
            list.Select(row);
        else if (list.Rows.Count > 0)
        {
            list.Select(list.Rows[0]);
            ShowTech(((TechRow)list.Rows[0]).Tech);
        }
    }

    private void RefreshPoints()
    {
        // Research points are scaled by ten before X87.ToInt, so 12.5 points show as 125.
        int points = PellaDex.Sim.Numerics.X87.ToInt(_session.Local.ResearchPoints * 10d);
        Window.Get<TextLinePane>(TotalPoints).Text = points.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // The allocated total is summed from the spinners on screen, not from the player's stored
        // research shares.
        int allocated = Enumerable.Range(0, Fields).Sum(f => Window.Get<SpinnerPane>(FirstSpinner + f).Value);
        Window.Get<TextLinePane>(Allocated).Text = allocated.ToString(System.Globalization.CultureInfo.InvariantCulture) + App.Assets.Strings.Get(new TextRef(109, 2));
    }
}
