namespace PellaDex.Forms.Controls;

/// <summary>The combo box's item list as an overlay — the arrow button's
/// drop-down. Clicking a row picks it; clicking the combo's arrow again closes it
/// (that click is outside the overlay, so the ComboBox toggles it off).</summary>
internal sealed class DropList(ComboBox owner) : ListBox
{
    /// <summary>
    /// This links the overlay to its combo box.
    /// </summary>
    public override Element? OverlayOwner => owner;

    protected internal override void OnMouseUp(int x, int y, bool over)
    {
        // A release outside the list, or on no row (-1), picks nothing.
        if (!over) return;
        int i = IndexAt(x, y);
        if (i >= 0) owner.Picked(i);
    }

    protected internal override bool OnKey(Input.FormKey key, bool shift)
    {
        // Return picks the highlighted row and closes the list. Other keys get list navigation.
        if (key == Input.FormKey.Return && SelectedIndex >= 0)
        {
            owner.Picked(SelectedIndex);
            return true;
        }
        return base.OnKey(key, shift);
    }
}
