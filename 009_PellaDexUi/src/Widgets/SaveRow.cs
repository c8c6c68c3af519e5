using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>A file name row.</summary>
public sealed class SaveRow(string name) : TextRow
{
    /// <summary>The file name.</summary>
    public string Name { get; } = name;
    /// <summary>Set when the file will not load.</summary>
    public string? Warning { get; init; }
    /// <summary>True when the pick is refused.</summary>
    public bool Blocked { get; init; }

    /// <inheritdoc/>
    protected override int Indent => 3;
    /// <inheritdoc/>
    protected override byte Color => 14;
    /// <inheritdoc/>
    protected override byte SelectedColor => 22;

    /// <inheritdoc/>
    public override string Text(UiAssets assets) => Name;
}
