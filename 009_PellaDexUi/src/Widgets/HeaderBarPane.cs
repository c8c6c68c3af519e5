/*
 * Draws the column headers of a list window and hit-tests them, with each cell's x span mapped
 * through Window.Map. A click on a flagged cell that is not already lit calls Select. Select
 * lights that cell, asks the target ListBoxPane in the same window to sort by the cell's code, and
 * posts SortChosen with that code.
 */
using System.Linq;
using PellaDex.Data.Views;
using PellaDex.Render; 

namespace PellaDex.Ui.Widgets;

/// <summary>A headbar window: the column headers of the list window — a 
/// click on a sortable column orders that window and lights the 
/// column.</summary> 
public sealed class HeaderBarPane : Pane 
{ 
    /// <summary>The event posted with the chosen column's code.</summary> 
    public const int SortChosen = 1104; 

    public HeaderBarPane(ViewNode node, int left, int top, HeaderBarDetails details)
        : base(node, left, top) 
    { 
        Details = details; 
        // No column is lit at first.
        Selected = -1; 
    } 

    public HeaderBarDetails Details { get; } 

    /// <summary>The lit column (-1 none).</summary> 
    public int Selected { get; private set; } 

    public void Select(int index) 
    { 
        Selected = index; 
        // An out-of-range index is still stored, so Select(-1) clears the highlight without
        // sorting or posting.
        if (index < 0 || index >= Details.Cells.Count) 
        return; 
        int code = Details.Cells[index].Code;
        (Window?.Get(Details.Target) as ListBoxPane)?.SortBy(code); 
        Post(SortChosen, code);
    } 

    /// <summary>The cell at a point.</summary> 
    public int? CodeAt(int x, int y) 
    { 
        foreach (HeaderCell cell in Details.Cells) 
        { 
            (int tx, int tw) = Cell(cell.Left, cell.Width); 
            // Bounds are inclusive on both edges, so on a shared edge the earlier cell in the list
            // wins.
            if (x >= tx && x <= tx + tw && y >= cell.Top && y <= cell.Top + cell.Height)
            return cell.Code; 
        } 
        return null; 
    } 

    /// <summary>The cell code under a Y — the caller picks the X part.</summary> 
    public int? CodeOnRow(int y)
        => Details.Cells.FirstOrDefault(c => y >= c.Top && y <= c.Top + c.Height)?.Code; 

    protected internal override void MouseDown(int x, int y, int clicks) 
    { 
        for (int index = 0; index < Details.Cells.Count; index++) 
        { 
            HeaderCell cell = Details.Cells[index]; 
            (int tx, int tw) = Cell(cell.Left, cell.Width); 
            // Cells with Flag 0 are not sortable. Clicking the lit cell again does nothing, so it
            // does not re-sort.
            if (cell.Flag != 0 && index != Selected && x >= tx && x <= tx + tw 
                && y >= cell.Top && y <= cell.Top + cell.Height) 
            { 
                Select(index); 
                return; 
            } 
        } 
    } 

    /// <summary>
    /// Falls back to the unmapped span when there is no window.
    /// </summary>
    private (int Left, int Width) Cell(int left, int width) 
        => Window?.Map(left, width) ?? (left, width); 

    protected override void Draw(Framebuffer target) 
    { 
        for (int index = 0; index < Details.Cells.Count; index++) 
        { 
            HeaderCell cell = Details.Cells[index]; 
            (int tx, int tw) = Cell(cell.Left, cell.Width); 
            bool lit = index == Selected; 
            if (lit) 
            target.FillRect(tx, cell.Top, tw, cell.Height, cell.Color); 
            BitmapText font = Assets.Fonts.ForIndex(cell.Font);
            // Alignment 1 anchors text at the cell's midpoint, 2 at its right edge less 2 pixels,
            // and anything else at its left edge plus 2.
            int x = cell.Align switch { 
                1 => (tx + tx + tw) / 2, 
                2 => tx + tw - 2, 
                _ => tx + 2 
            }; 
            int baseline = TextPlacement.Baseline(font, cell.Style, cell.Top + cell.Height);
            font.Draw(target, Assets.Strings.Get(cell.Text), x, baseline,
                cell.Style, cell.Align, lit ? cell.SelectedColor : cell.Color, 0); 
        } 
    } 
} 
