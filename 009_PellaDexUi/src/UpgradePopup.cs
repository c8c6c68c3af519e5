using PellaDex.Data.Resources;
using PellaDex.Data.Views;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;
using Fleet = PellaDex.Sim.Players.Fleet;
namespace PellaDex.Ui;

/// <summary>
/// The upgrade screen: a fleet at a shipyard chooses, ship by ship, the design each is refit to.
/// UPGRADE orders the refit of the chosen ship to the chosen design; DONE closes the screen. The
/// lists are filled again after each order.
/// </summary>
public sealed class UpgradePopup : IPopup
{
    /// <summary>
    /// The same id serves as the window's view and its control view.
    /// </summary>
    public const int ViewId = 20700;

    /// <summary>The ship and design lists; a message from the ship list fills the designs again.</summary>
    private const int ShipList = 20703;
    private const int DesignList = 20704;
    private const int Title = 20707;

    /// <summary>The UPGRADE and DONE buttons.</summary>
    private const int Upgrade = 20701;
    private const int Done = 20702;
    private readonly GameSession _session;

    public UpgradePopup(UiApp app, GameSession session)
    {
        _session = session;
        WidgetBase shape = ViewReader.Parse(app.Assets.Views.Get(ResourceType.View, ViewId).Span).Base;
        // Centred on the classic screen. A width of 400 on 640 gives x = 120; an odd leftover is
        // dropped by the integer division and goes to the right.
        Window = new ViewWindow(app.Assets, ViewId, app.PaletteIndex, background: ViewId,
            offsetX: (app.ClassicWidth - shape.Width) / 2,
            offsetY: (app.ClassicHeight - shape.Height) / 2);
        FillShips();
        // Empty when the selection is not a fleet.
        Window.Get<TextLinePane>(Title).Text = (session.Selection as Fleet)?.Name ?? "";
    }

    public ViewWindow Window { get; }

    public bool Handle(UiMessage message)
    {
        switch (message.Message)
        {
            // Any message from the ship list refills the designs for its selection; false keeps
            // the popup open.
            case ShipList:
                FillDesigns();
                return false;
            case Upgrade:
                // Needs a row in both lists, so UPGRADE does nothing when either is empty.
                if (Window.Get<ListBoxPane>(ShipList).Selected is ShipRow row && Window.Get<ListBoxPane>(DesignList).Selected is RefitRow design)
                {
                    _session.Send(new RefitCommand(_session.Local.Index, row.Ship.ShipId, design.Design.Slot));
                    // The lists are rebuilt from the game's state; a ship leaves the list only
                    // once its Refit is no longer null.
                    FillShips();
                }

                return false;
            case Done:
                // True closes the popup.
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// No key is handled here.
    /// </summary>
    public bool Key(UiKey key) => false;

    /// <summary>The selected fleet's ships not already being refit, when the fleet has no orders and
    /// is at a shipyard.</summary>
    private void FillShips()
    {
        ListBoxPane list = Window.Get<ListBoxPane>(ShipList);
        list.Clear();
        // A null order list fails the pattern too, so the fleet must have an empty order list as
        // well as be at a shipyard.
        if (_session.Selection is not Fleet fleet || fleet.Orders is not { Count: 0 } || !Game.AtShipyard(fleet))
        {
            return;
        }

        // Walks from the last ship to the first, so the rows run in reverse and the row selected
        // below is the fleet's last free ship.
        for (int i = fleet.Ships.Count - 1; i >= 0; i--)
        {
            if (fleet.Ships[i].Refit == null)
            {
                list.Add(new ShipRow(fleet.Ships[i]));
            }
        }

        if (list.Rows.Count > 0)
        {
            list.Select(list.Rows[0]);
        }

        FillDesigns();
    }

    /// <summary>The designs the selected ship can be refit to.</summary>
    private void FillDesigns()
    {
        ListBoxPane list = Window.Get<ListBoxPane>(DesignList);
        list.Clear();
        if (Window.Get<ListBoxPane>(ShipList).Selected is not ShipRow row)
        {
            return;
        }

        foreach (Design design in Game.RefitChoices(_session.Local, row.Ship))
        {
            list.Add(new RefitRow(design));
        }

        if (list.Rows.Count > 0)
        {
            list.Select(list.Rows[0]);
        }
    }
}
