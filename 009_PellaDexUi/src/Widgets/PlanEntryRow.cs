using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>One technology in the rule editor's plan lists.</summary>
public sealed class PlanEntryRow(int techId) : TextRow
{
    /// <summary>The tech's id.</summary>
    public int TechId { get; } = techId;
    /// <inheritdoc/>
    public override string Text(UiAssets assets) => assets.Strings.Get(new TextRef(100000 + TechId, 0));
}
