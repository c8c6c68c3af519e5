/*
 * Lays out children in order, each one docked to an edge of whatever space the earlier ones left.
 * Measuring sums widths for Left and Right children and heights for all other docks. Arranging
 * cuts each child's strip from the remaining rectangle. When LastChildFill is set, the last shown
 * child takes all that remains.
 */
namespace PellaDex.Forms.Controls;

/// <summary>Docks each child to an edge, with the last taking what remains.</summary>
public sealed class DockPanel : Panel
{
    public bool LastChildFill { get; set; } = true;

    protected override Layout.Size MeasureOverride(Layout.Size available)
    {
        // reserved and stacked total the side widths and top/bottom heights; horizontal and
        // vertical track the largest extent reached across them.
        int reserved = 0, stacked = 0, horizontal = 0, vertical = 0;
        foreach (var child in Shown)
        {
            // Each child is offered only the room left after earlier children, never less than
            // zero.
            var size = child.Measure(new Layout.Size(Math.Max(0, available.Width - reserved), Math.Max(0, available.Height - stacked)));
            if (child.Dock is Layout.Dock.Left or Layout.Dock.Right)
            {
                vertical = Math.Max(vertical, stacked + size.Height);
                reserved += size.Width;
            }
            else
            {
                horizontal = Math.Max(horizontal, reserved + size.Width);
                stacked += size.Height;
            }
        }
        // A Left child of 30 by 40, then a Top child of 100 by 20, gives 130 by 40.
        return new Layout.Size(Math.Max(horizontal, reserved), Math.Max(vertical, stacked));
    }

    protected override void ArrangeOverride(Layout.Rect bounds)
    {
        var rest = bounds;
        var children = Shown.ToList();
        for (int i = 0; i < children.Count; i++)
        {
            var child = children[i];
            var size = child.DesiredSize;
            // The filling child gets the whole remainder, whatever its Dock or desired size.
            if (LastChildFill && i == children.Count - 1) { child.Arrange(rest); break; }
            switch (child.Dock)
            {
                // A side child spans the remaining height at its desired width, and the remainder
                // shrinks by that width, never below zero.
                case Layout.Dock.Left: child.Arrange(rest with { Width = size.Width }); rest = new Layout.Rect(rest.X + size.Width, rest.Y, Math.Max(0, rest.Width - size.Width), rest.Height); break;
                case Layout.Dock.Right: child.Arrange(new Layout.Rect(rest.Right - size.Width, rest.Y, size.Width, rest.Height)); rest = rest with { Width = Math.Max(0, rest.Width - size.Width) }; break;
                case Layout.Dock.Top: child.Arrange(rest with { Height = size.Height }); rest = new Layout.Rect(rest.X, rest.Y + size.Height, rest.Width, Math.Max(0, rest.Height - size.Height)); break;
                case Layout.Dock.Bottom: child.Arrange(new Layout.Rect(rest.X, rest.Bottom - size.Height, rest.Width, size.Height)); rest = rest with { Height = Math.Max(0, rest.Height - size.Height) }; break;
            }
        }
    }
}
