namespace PellaDex.Ui;

using System.Collections.Generic;
using System.Linq;
using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;

/// <summary>
/// The trade screen, view 41000: the two-column trade picker offering the other
/// race's planets, technology, ships, map or credits against your own, with add
/// / remove filling the highlighted column and a picker page to choose from.
/// </summary>
public sealed class TradePopup : IPopup
{
    /// <summary>The popup view id.</summary>
    public const int ViewId = 41000;

    // Main-page child widgets.
    private const int Send = 41201, Cancel = 41202, AddGiven = 41203, RemoveGiven = 41204,
        AddAsked = 41205, RemoveAsked = 41206, GivenList = 41207, AskedList = 41208;

    // Picker-page child widgets.
    private const int MainPage = 41200, PickerPage = 41300, Done = 41301,
        AddPicked = 41302, Ships = 41303, Planets = 41304, Techs = 41305,
        Information = 41306, Money = 41307, Credits = 41308, Picker = 41309;

    // Activation messages of the given list, the asked list and the picker.
    private const int GivenActivated = 41407, AskedActivated = 41408, PickerActivated = 41509;

    private readonly UiApp _app;
    private readonly GameSession _session;
    private readonly Player _target;
    private readonly TradePackage _package;
    private bool _giving;   // selecting an item for the local (given) side
    private int _category = Ships;

    /// <summary>Starts a trade with <paramref name="target"/>; the host sends the result.</summary>
    public TradePopup(UiApp app, GameSession session, Player target)
    {
        _app = app;
        _session = session;
        _target = target;
        _package = new TradePackage(session.Local, target);

        // The frame size centres the window, e.g. a 400-wide frame on a 640-wide screen starts at
        // x 120.
        WidgetBase frame = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        Window = new ViewWindow(app.Assets, ViewId, app.PaletteIndex, ViewId, null,
            (app.ClassicWidth - frame.Width) / 2, (app.ClassicHeight - frame.Height) / 2);
        ShowPage(false);
    }

    /// <summary>The view window.</summary>
    public ViewWindow Window { get; }

    /// <summary>The package being built, ready to send.</summary>
    public TradePackage Package => _package;

    /// <summary>The side the picker is editing.</summary>
    private TradeHalf Edited => _giving ? _package.Offered : _package.Asked;

    /// <inheritdoc />
    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            // Send and Cancel are the only messages that return true.
            case Send:
                _app.GameEvents(_session.Send(new TradeOfferCommand(
                    _package.Proposer.Index, _package.Target.Index,
                    TradeTerms.Of(_package.Offered), TradeTerms.Of(_package.Asked))));
                return true;
            case Cancel:
                return true;
            case AddGiven: case AddAsked:
            {
                // This must be set before ShowPage and Choose, because FillPicker and Edited read
                // it to pick the side.
                _giving = message.Message == AddGiven;
                ShowPage(true);
                // Each time the picker opens, it resets to the Ships category.
                Choose(Ships);
                // The spinner counts credits in thousands.
                Window.Get<SpinnerPane>(Credits).Value = Edited.Credits / 1000;
                break;
            }
            case Done:
                ShowPage(false);
                // Both columns are rebuilt, so they reflect every change made on the picker page.
                FillSide(true);
                FillSide(false);
                break;
            case AddPicked: case PickerActivated: AddPick(); break;
            case RemoveGiven: case GivenActivated: Remove(true); break;
            case RemoveAsked: case AskedActivated: Remove(false); break;
            default:
                // Ships through Money are the contiguous ids 41303 to 41307, so this range covers
                // the five category buttons and stops just below Credits at 41308.
                if (message.Message is >= Ships and <= Money) Choose(message.Message);
                else if (message.Message == Credits) Edited.Credits = message.Value * 1000;
                break;
        }
        return false;
    }

    /// <inheritdoc />
    public bool Key(UiKey key) => false;

    /// <summary>Switches between the main trade page and the picker page.</summary>
    private void ShowPage(bool picker)
    {
        Window.Get(MainPage).Visible = !picker;
        Window.Get(PickerPage).Visible = picker;
    }

    /// <summary>Makes <paramref name="category"/> the current picker category and fills it.</summary>
    private void Choose(int category)
    {
        _category = category;
        // This loop relies on the same contiguous ids, so exactly one category button ends up
        // pressed.
        for (int id = Ships; id <= Money; id++)
            Window.Get<ButtonPane>(id).Pressed = id == category;
        Window.Get(Credits).Enabled = category == Money;
        FillPicker();
    }

    /// <summary>Lists the highlighted side's holdings in the picker's category.</summary>
    private void FillPicker()
    {
        GameSession session = _session;
        ListBoxPane list = Window.Get<ListBoxPane>(Picker);
        Player giver = _giving ? _session.Local : _target;    // the side giving the items
        Player other = _giving ? _target : _session.Local;
        TradeHalf half = Edited;
        var rows = new List<ListRow>();
        // Money has no case here, so its list stays empty and credits are edited only through the
        // spinner.
        switch (_category)
        {
            case Ships:
                // Every design of the giver, except those already chosen for
                // this package.
                foreach (Design design in giver.Fleets.SelectMany(f => f.Ships))
                    if (!half.Ships.Contains(design.ShipId))
                        rows.Add(new TradeItemRow(session.Game, TradeItemRow.ShipItem, design.ShipId));
                break;
            case Planets:
                foreach (Colony colony in giver.Colonies)
                    if (!half.Planets.Contains(colony.Planet.ObjectId))
                        rows.Add(new TradeItemRow(session.Game, TradeItemRow.PlanetItem, colony.Planet.ObjectId));
                break;
            case Techs:
                foreach (TechInfo tech in session.Game.Tables.Techs)
                    if (giver.Knows(tech.Id) && !other.Knows(tech.Id) && !half.Techs.Contains(tech.Id))
                        rows.Add(new TradeItemRow(session.Game, TradeItemRow.TechItem, tech.Id));
                break;
            case Information:
                // The map row is listed even after it is chosen; adding it again only sets the
                // same flag.
                rows.Add(new TradeItemRow(session.Game, TradeItemRow.MapItem, -1));
                break;
        }
        Fill(list, rows);
    }

    /// <summary>Replaces the list's rows and selects the first.</summary>
    private static void Fill(ListBoxPane list, List<ListRow> rows)
    {
        list.Clear();
        // Rows are added from last to first, so their on-screen order depends on where Add places
        // each row.
        for (int i = rows.Count - 1; i >= 0; i--) list.Add(rows[i]);
        // An empty list gets a null selection, so a stale row cannot stay selected.
        list.Select(list.Rows.Count > 0 ? list.Rows[0] : null);
    }

    /// <summary>Moves the highlighted picker item onto the side being edited.</summary>
    private void AddPick()
    {
        if (Window.Get<ListBoxPane>(Picker).Selected is not TradeItemRow item) return;
        TradeHalf half = Edited;
        switch (item.Kind)
        {
            // The Contains checks keep a side free of duplicates even if the picker list is out of
            // date.
            case TradeItemRow.ShipItem:   if (!half.Ships.Contains(item.Value)) half.Ships.Add(item.Value); break;
            case TradeItemRow.PlanetItem: if (!half.Planets.Contains(item.Value)) half.Planets.Add(item.Value); break;
            case TradeItemRow.TechItem:   if (!half.Techs.Contains(item.Value)) half.Techs.Add(item.Value); break;
            case TradeItemRow.MapItem:   half.Map = true; break;
        }
        // Refilling removes the item just added, because the picker skips items already in the
        // package.
        FillPicker();
    }

    /// <summary>Fills the given or asked list of the main page from its package side.</summary>
    private void FillSide(bool given)
    {
        GameSession session = _session;
        TradeHalf half = given ? _package.Offered : _package.Asked;
        var rows = new List<ListRow>();
        rows.AddRange(half.Planets.Select(v => new TradeItemRow(session.Game, TradeItemRow.PlanetItem, v)));
        rows.AddRange(half.Techs.Select(v => new TradeItemRow(session.Game, TradeItemRow.TechItem, v)));
        rows.AddRange(half.Ships.Select(v => new TradeItemRow(session.Game, TradeItemRow.ShipItem, v)));
        if (half.Credits > 0) rows.Add(new TradeItemRow(session.Game, TradeItemRow.CreditsItem, half.Credits));
        if (half.Map) rows.Add(new TradeItemRow(session.Game, TradeItemRow.MapItem, -1));
        Fill(Window.Get<ListBoxPane>(given ? GivenList : AskedList), rows);
    }

    /// <summary>Removes the highlighted item from the given or asked side.</summary>
    private void Remove(bool given)
    {
        TradeHalf half = given ? _package.Offered : _package.Asked;
        if (Window.Get<ListBoxPane>(given ? GivenList : AskedList).Selected is not TradeItemRow item) return;
        switch (item.Kind)
        {
            case TradeItemRow.PlanetItem: half.Planets.Remove(item.Value); break;
            case TradeItemRow.TechItem:  half.Techs.Remove(item.Value); break;
            case TradeItemRow.ShipItem:  half.Ships.Remove(item.Value); break;
            // Zeroing the credits hides their row, since FillSide lists credits only when they are
            // above zero.
            case TradeItemRow.CreditsItem:   half.Credits = 0; break;
            // Every kind except Map is handled above, so this branch clears the map flag.
            default:            half.Map = false; break;
        }
        FillSide(given);
    }
}
