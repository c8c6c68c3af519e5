/*
 * Shows up to 21 ships of a fleet as a grid of 42-pixel cells and lets the fleet's local owner
 * click cells to toggle ships in and out of the session's left-out set. Setting Fleet clears that
 * set and records the fleet it applies to. A ship counts as selected unless the session's left-out
 * fleet is this fleet and the ship's id is in the set. MouseDown and Draw both use Ships and the
 * same column count, so a click index lands on the cell that was drawn there. Draw colors each
 * frame by ship condition and changes the name color and badge for left-out ships.
 */
using System.Linq;
using PellaDex.Data.Views; 
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>The left panel's ship list.</summary> 
public sealed class FleetPanelPane : Pane
{
    /// <summary>
    /// Side of one grid cell in pixels; Draw outlines a 40x40 frame inset by one pixel inside each
    /// cell.
    /// </summary>
    private const int Cell = 42;
    private Fleet? _fleet; 

    public FleetPanelPane(ViewNode node, int left, int top) : base(node, left, top) 
    { 
    } 

    /// <summary>The session whose leftout flags the ship slots and clicks edit.</summary> 
    public GameSession? Session { get; set; } 

    public Fleet? Fleet
    {
        get => _fleet; 
        // The left-out set is reset on every assignment, even of the same fleet. When Session is
        // still null nothing is reset, so Session must be set before Fleet for the reset to
        // happen.
        set
        {
            _fleet = value; 
            if (Session is not null) 
            { 
                Session.LeftOut.Clear(); 
                Session.LeftOutFleet = value; 
            } 
        } 
    } 

    /// <summary>
    /// Sorted by descending Type and capped at 21 ships. LINQ ordering is stable, so ships of equal
    /// type keep their fleet order and click indices match the drawn cells.
    /// </summary>
    private static System.Collections.Generic.List<Design> Ships(Fleet fleet) 
        => fleet.Ships.OrderByDescending(s => s.Type).Take(21).ToList(); 

    /// <summary>
    /// True with no session, when the left-out set belongs to another fleet, or when this ship's id
    /// is not in the set.
    /// </summary>
    private bool Selected(Design ship) 
        => Session is null || Session.LeftOutFleet != _fleet 
            || !Session.LeftOut.Contains(ship.ShipId); 

    protected internal override void MouseDown(int x, int y, int clicks) 
    {
        Fleet? fleet = _fleet; 
        // Only the local player's own fleet can be edited.
        if (fleet is null || Session is null || fleet.Owner != Session.Local) 
        return; 
        GameSession session = Session; 
        // Columns that fit the width: Width 130 gives 3 columns, and anything below 42 still gives
        // 1.
        int per = System.Math.Max(1, Width / Cell);
        // Example: with 3 columns, x - Left = 90 and y - Top = 50 give row 1, column 2, so index
        // 5.
        int index = ((y - Top) / Cell) * per + ((x - Left) / Cell); 
        var ships = Ships(fleet); 
        // Rejects clicks in the leftover strip right of the last full column, negative indices,
        // and empty cells past the last ship.
        if (x - Left >= per * Cell || index < 0 || index >= ships.Count) 
        return; 
        int id = ships[index].ShipId; 
        // A click on a left-out ship brings it back. A ship is only left out while more than one
        // ship of the whole fleet, counting ones beyond the 21 shown, would remain in, so at least
        // one always stays.
        if (session.LeftOut.Contains(id)) 
        session.LeftOut.Remove(id); 
        else if (fleet.Ships.Count(s => !session.LeftOut.Contains(s.ShipId)) > 1) 
        session.LeftOut.Add(id); 
    } 

    protected override void Draw(Framebuffer target) 
    { 
        Fleet? fleet = Fleet; 
        if (fleet is null) 
        return; 
        var ships = Ships(fleet); 
        int per = System.Math.Max(1, Width / Cell); 
        PictureLibrary art = Assets.Pictures(ImageSet.Infra); 
        BitmapText font = Assets.Fonts.ForIndex(6); 
        for (int index = 0; index < ships.Count; index++) 
        { 
            Design ship = ships[index]; 
            int left = Left + (index % per) * Cell; 
            int top = Top + (index / per) * Cell; 
            // Every cell uses the same picture, chosen from the owner's fleet color.
            Sprite? image = art.Get((fleet.Owner.FleetColor + 1) * 50); 
            if (image is not null) 
            target.Draw(image, left + 2, top + 24 - image.Height / 2); 
            int condition = ship.ConditionPercent(); 
            // Condition below 34, 34 to 66, and 67 or more pick three different frame colors.
            Frame(target, left + 1, top + 1, 40, 40, condition < 34 ? (byte)18 
                : condition < 67 ? (byte)16 : (byte)22); 
            bool selected = Selected(ship); 
            font.Draw(target, ship.Name, left + 3, top + 12, 0, 0,
                selected ? (byte)0xFF : (byte)0x02, (byte)0); 
            // The badge picture is the experience level offset by 10 for selected ships and by 30
            // for left-out ones.
            Sprite? badge = art.Get(ship.ExperienceLevel + (selected ? 10 : 30)); 
            if (badge is not null) 
            target.Draw(badge, left + 40 - badge.Width, top + 24 - badge.Height / 2);
        } 
    } 

    /// <summary>
    /// Draws a one-pixel outline as four one-pixel-wide strips; the corner pixels are filled twice.
    /// </summary>
    private static void Frame(Framebuffer target, int x, int y, int width, int height, byte color) 
    { 
        target.FillRect(x, y, width, 1, color); 
        target.FillRect(x, y + height - 1, width, 1, color); 
        target.FillRect(x, y, 1, height, color); 
        target.FillRect(x + width - 1, y, 1, height, color); 
    } 
} 
