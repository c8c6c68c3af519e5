namespace PellaDex.Forms.Controls;

/// <summary>A labelled item that is either on or off; shown by its text.</summary>
public sealed record ToggleItem(string Text, bool On)
{
    /// <summary>
    /// Anything that displays items through ToString shows the label instead of the record's member
    /// list.
    /// </summary>
    public override string ToString() => Text;
}
