/*
 * Runs the Foreign Affairs window for the local player of a running game session. The constructor
 * fills the empire strip, the offers list and the missions list, and picks an empire; that picked
 * empire drives the treaty boxes, stats text and button states. Handle turns pane messages into
 * commands sent through the session, or into popups. Tick polls for changes: a string key built
 * from treaty slots, package hashes and mission ids triggers a refresh when it changes, and the
 * stats and counter-ops panes refresh once per 40-tick period. The picked empire is also stored in
 * the session's ForeignPlayer, so the next opening restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Data.Views;
using PellaDex.Forms;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

namespace PellaDex.Ui.Screens;

/// <summary>Screen 15000, Foreign Affairs.</summary>
public sealed class ForeignAffairsScreen : Screen
{
    public const int ViewId = 15000;
    public const int PaletteIndex = 5;
    private const int SendMessage = 15001;
    private const int TradeButton = 15002;
    private const int Compare = 15003;
    private const int FirstMission = 15004;
    private const int Replace = 15008;
    private const int ViewOffer = 15009;
    private const int Abort = 15010;
    private const int FirstBox = 15012;
    private const int TotalPoints = 15019;
    private const int CounterOps = 15020;
    private const int PlayerName = 15023;
    private const int Status = 15024;
    private const int PlanetCount = 15025;
    private const int OutPicture = 15031;
    private const int Strip = 15032;
    private const int Offers = 15033;
    private const int Missions = 15034;
    private const int Advisor = 15029;

    /// <summary>
    /// Pane ids of treaty labels, hidden together while the picked empire is eliminated.
    /// </summary>
    private static readonly int[] _treatyLabels = [15037, 15038, 15039, 15040, 15053, 15054];
    /// <summary>
    /// Game ticks per stats refresh; for example, tick 85 gives period 2, so stats redraw next at
    /// tick 120.
    /// </summary>
    private const int PeriodTicks = 40;

    private readonly GameSession _session;
    private Player? _picked;
    private long _period = -1;
    private string _key = "";

    public ForeignAffairsScreen(UiApp app) : base(app, new ViewWindow(app.Assets, ViewId, PaletteIndex, ViewId, MakePanel))
    {
        app.Assets.Cursor.Show(50);
        // This must run before anything that reads Local or Game, because both read through
        // _session.
        _session = app.Session ?? throw new InvalidOperationException("The Foreign Affairs window needs a game.");
        var advisor = Window.Get<AdvisorPortraitPane>(Advisor);
        advisor.Player = Local;
        advisor.Role = 1;
        advisor.Variant = 0;
        Window.Get<PicturePane>(OutPicture).KeepShape = true;
        // FillStrip may call Pick, which already draws stats and treaties. FillOffers and
        // FillMissions must run before Buttons, because Buttons reads their selections.
        FillStrip();
        FillOffers();
        FillMissions();
        Buttons();
        ShowCounterOps();
        ShowTreaties();
        ShowStats();
        // Snapshots the period and the key, so the first Tick does not repeat all the refreshes
        // the constructor just did.
        _period = _session.Game.Tick / PeriodTicks;
        _key = Key();
    }

    public override WideLayout WideAt { get; } = new WideLayout([(339, 8)],
        [(210, 241, 37), (290, 472, 15)], null, 37, false);

    /// <summary>
    /// Factory passed to ViewWindow: nodes of class 19800 become advisor portraits, and returning
    /// null leaves every other node to the default handling.
    /// </summary>
    private static Pane? MakePanel(ViewNode node, int left, int top) =>
        node.ClassId == 19800 ? new AdvisorPortraitPane(node, left, top) : null;

    private Player Local => _session.Local;
    private Game Game => _session.Game;

    /// <summary>The picked empire, the window's subject.</summary>
    public Player? Picked => _picked;

    /// <summary>Two panes move right by the extra width.</summary>
    protected override void Widened(int extra, int extraHeight)
    {
        // Each move is computed from the pane's Original placement, so repeated widenings do not
        // add up.
        foreach (var id in new[] { 15041, Status })
        {
            var pane = Window.Get(id);
            if (pane.Original is { } place) pane.Place(place.Item1 + extra, place.Item2, place.Item3, place.Item4);
        }
    }

    public override void Handle(UiMessage message, long now)
    {
        switch (message.Message)
        {
            // Acts only when the strip's selected row is an EmpireTab.
            case Strip when Window.Get<ListBoxPane>(Strip).Selected is EmpireTab tab:
                Pick(tab.Player);
                break;
            // Box ids 15012 to 15018 map to treaty positions 0 to 6; for example, 15014 gives
            // position 2.
            case >= FirstBox and < TotalPoints:
                if (_picked is Player picked)
                {
                    // Game events returned by Send go to the app, and the screen refreshes at once
                    // instead of waiting for the next Tick key check.
                    App.GameEvents(_session.Send(new TreatyClickCommand(Local.Index, picked.Index, message.Message - FirstBox)));
                    TreatiesChanged();
                }
                break;
            case TradeButton when _picked is Player trade:
                App.Open(new TradePopup(App, _session, trade));
                break;
            case Compare:
                App.Open(new ComparePopup(App, _session));
                break;
            // Ids 15004 to 15007 give mission kinds 0 to 3, matching the four buttons that
            // ShowTreaties enables.
            case >= FirstMission and < Replace when _picked is Player spy:
                App.Open(new MissionPopup(App, _session, spy, message.Message - FirstMission));
                break;
            case Replace:
                if (!Local.Eliminated) App.Open(new GovernorPopup(App, _session, 1));
                break;
            case ViewOffer:
                ViewPicked();
                break;
            case Abort:
                AskToAbort();
                break;
            // A selection change in either list re-evaluates whether Abort and View Offer are
            // enabled.
            case Offers or Missions:
                Buttons();
                break;
        }
    }

    public override void Tick(long now)
    {
        var key = Key();
        if (key != _key)
        {
            _key = key;
            TreatiesChanged();
            FillMissions();
            Buttons();
        }
        var period = Game.Tick / PeriodTicks;
        if (period != _period)
        {
            _period = period;
            ShowStats();
            ShowCounterOps();
        }
    }

    /// <summary>
    /// Concatenates seven treaty slot values for every player, including Local itself, then package
    /// hash codes, then mission ids, joined by '|'. Two players with slots 0000000 and 0300000
    /// start the key as "0000000,0300000|".
    /// </summary>
    private string Key() =>
        string.Join(",", Game.Players.Select(p => string.Join("", Enumerable.Range(0, 7).Select(k => Local.Treaties[p.Index].Slot(k))))) + "|"
        + string.Join(",", Local.Packages.Select(p => p.GetHashCode())) + "|" + string.Join(",", Local.Missions.Select(m => m.Id));

    private void TreatiesChanged()
    {
        FillOffers();
        Buttons();
        ShowStats();
        ShowTreaties();
    }

    private void FillStrip()
    {
        var strip = Window.Get<ListBoxPane>(Strip);
        strip.Clear();
        // Lists every player except Local, in Game.Players order.
        foreach (var other in from p in Game.Players where p != Local select p)
            strip.Add(new EmpireTab(other, Local));

        var remembered = _session.ForeignPlayer;
        // With no remembered empire, or only Local remembered, the first row is selected and
        // picked; an empty strip selects null.
        if (remembered is null || remembered == Local.Index)
        {
            strip.Select(strip.Rows.Count > 0 ? strip.Rows[0] : null);
            if (strip.Selected is EmpireTab first) Pick(first.Player);
        }
        else if (strip.Rows.OfType<EmpireTab>().FirstOrDefault(t => t.Player.Index == remembered) is { } tab)
        {
            strip.Select(tab);
            _picked = tab.Player;
        }
    }

    private void Pick(Player player)
    {
        // Stored in the session so the next opening of this window reselects it.
        _session.ForeignPlayer = player.Index;
        _picked = player;
        ShowStats();
        ShowTreaties();
    }

    private void FillOffers()
    {
        var rows = new List<ListRow>();
        // Every clause whose slot value is 3 becomes an offer row, followed by one row per
        // package.
        foreach (var other in from p in Game.Players where p != Local select p)
            for (var clause = 0; clause < 7; clause++)
                if (Local.Treaties[other.Index].Slot(clause) == 3)
                    rows.Add(new TreatyOfferRow(other, clause));
        rows.AddRange(Local.Packages.Select(p => new PackageRow(p)));

        var list = Window.Get<ListBoxPane>(Offers);
        list.Clear();
        // Rows are added in reverse, so [A0, A2, P1] shows as P1, A2, A0, and the first shown row
        // is selected.
        for (var i = rows.Count - 1; i >= 0; i--) list.Add(rows[i]);
        list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
    }

    private void FillMissions()
    {
        var list = Window.Get<ListBoxPane>(Missions);
        // Keeps the previously selected mission if it is still listed; otherwise the first row is
        // selected, or null when the list is empty.
        var picked = (list.Selected as MissionRow)?.Mission;
        list.Clear();
        foreach (var mission in Local.Missions) list.Add(new MissionRow(mission));
        list.Select(list.Rows.OfType<MissionRow>().FirstOrDefault(r => r.Mission == picked) ?? (list.Rows.Count > 0 ? list.Rows[0] : null));
    }

    private void Buttons()
    {
        // Both buttons stay disabled while the local player is eliminated or their list has no
        // selection.
        Window.Get(Abort).Enabled = !Local.Eliminated && Window.Get<ListBoxPane>(Missions).Selected is not null;
        Window.Get(ViewOffer).Enabled = !Local.Eliminated && Window.Get<ListBoxPane>(Offers).Selected is not null;
    }

    /// <summary>[Picked] Both players alive and their treaty level not 200.</summary>
    private bool Contact => _picked is { Eliminated: false } other && !Local.Eliminated
                            && Local.Treaties[other.Index].Level() != 200;

    /// <summary>
    /// Treaty level 200 means no contact, the same value ShowStats uses for an unknown empire.
    /// </summary>
    private void ShowTreaties()
    {
        var contact = Contact;
        for (var position = 0; position < 7; position++)
        {
            var box = Window.Get<StateBoxPane>(FirstBox + position);
            var other = contact ? _picked : null;
            // Without contact, every box is disabled and set to 0; with contact, a box is enabled
            // only where Game.TreatyOpen allows that position.
            box.Enabled = other is not null && Game.TreatyOpen(Local, other, position);
            box.Set(other is null ? 0 : Local.Treaties[other.Index].Slot(position));
        }
        // Enabled when no empire is picked or the picked one is alive.
        Window.Get(SendMessage).Enabled = _picked is not { Eliminated: true };
        Window.Get(TradeButton).Enabled = contact;
        for (var i = 0; i < 4; i++) Window.Get(FirstMission + i).Enabled = contact;
        var shown = _picked is not { Eliminated: true };
        foreach (var label in _treatyLabels) Window.Get(label).Visible = shown;
    }

    private void ShowStats()
    {
        var other = _picked;
        Window.Get(OutPicture).Visible = other is { Eliminated: true };
        // 200 stands for no picked empire, or for either side being eliminated.
        var level = other is null || Local.Eliminated || other.Eliminated ? 200 : Local.Treaties[other.Index].Level();
        // A level of 0 or below (including negatives) gives color 0x12 and text 1, levels 1 to 3
        // give 0x10 and text 2, 200 gives 0xFF, and any other level gives 0x16 and text 3.
        var (color, text) = level switch
        {
            < 1 => ((byte)0x12, new TextRef(ViewId, 1)),
            <= 3 => ((byte)0x10, new TextRef(ViewId, 2)),
            200 => ((byte)0xFF, new TextRef(104, 6)),
            _ => ((byte)0x16, new TextRef(ViewId, 3)),
        };
        var strings = App.Assets.Strings;
        // Colors panes 15023 to 15028, which covers the name, the status and all four stat panes.
        for (var id = PlayerName; id <= 15028; id++) Window.Get<TextLinePane>(id).Color = color;
        Window.Get<TextLinePane>(Status).Text = strings.Get(text);
        Window.Get<TextLinePane>(PlayerName).Text = other is null ? ""
            : other.Name + strings.Get(new TextRef(104, 2)) + other.Species.Name;

        // An unknown empire gets the same placeholder string in all four stat panes.
        var stats = other is null || level == 200
            ? Enumerable.Repeat(strings.Get(new TextRef(104, 3)), 4).ToArray()
            :
            [
                Commas(other.Colonies.Count),
                Commas(other.Fleets.Sum(f => f.Ships.Count)),
                Commas(X87.ToInt(Local.ResearchReceipts[other.Index] * 10)),
                strings.Get(new TextRef(104, 0)) + X87.ToInt(Local.TradeReceipts[other.Index] * 10).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ];
        // Panes 15025 to 15028 show, in order, colonies, ships, research receipts and trade
        // receipts; both receipt values are multiplied by ten before conversion.
        for (var i = 0; i < 4; i++) Window.Get<TextLinePane>(PlanetCount + i).Text = stats[i];
    }

    private void ShowCounterOps()
    {
        // Espionage points are shown multiplied by ten.
        var total = Local.EspionagePoints * 10;
        Window.Get<TextLinePane>(TotalPoints).Text = Commas(X87.ToInt(total));
        // Species trait 2 doubles the counter-ops figure; for example, 3 points give a total of 30
        // and counter-ops of 60.
        var doubled = Local.Species.Has(2) ? total + total : total;
        Window.Get<TextLinePane>(CounterOps).Text = Commas(X87.ToInt(doubled)) + App.Assets.Strings.Get(new TextRef(109, 2));
    }

    /// <summary>
    /// Group separators with invariant culture: 1234567 becomes "1,234,567" and 0 becomes "0".
    /// </summary>
    private static string Commas(int value) => value.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);

    private void AskToAbort()
    {
        // With no mission selected, no prompt is shown.
        if (Window.Get<ListBoxPane>(Missions).Selected is not MissionRow row) return;
        var strings = App.Assets.Strings;
        var text = strings.Get(new TextRef(84, 0)) + strings.Get(new TextRef(84, 9)) + MissionRow.Describe(App.Assets, row.Mission) + "?";
        // The cancel command is sent only on confirmation. The screen is not refreshed here; the
        // next Tick picks up the change through the mission ids in the key.
        App.Confirm(text, () => _session.Send(new CancelMissionCommand(Local.Index, row.Mission.Id)));
    }

    private void ViewPicked()
    {
        // Any other row type opens nothing.
        switch (Window.Get<ListBoxPane>(Offers).Selected)
        {
            case TreatyOfferRow offer:
                App.Open(new OfferPopup(App, _session, offer));
                break;
            case PackageRow package:
                App.Open(new OfferPopup(App, _session, package.Package));
                break;
        }
    }
}
