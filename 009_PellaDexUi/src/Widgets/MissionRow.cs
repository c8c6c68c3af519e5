using System.Globalization;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>One spying mission in the standings' portfolio list.</summary>
public sealed class MissionRow(SpyMission mission) : TextRow
{
    /// <summary>The mission it shows.</summary>
    public SpyMission Mission { get; } = mission;
    /// <summary>The row text, numbers and all.</summary>
    public static string Describe(UiAssets assets, SpyMission m)
    {
        var strings = assets.Strings;
        // Percent is capped at 100 for display, so an overshooting mission reads 100; values below
        // zero are shown as they are.
        return strings.Get(new TextRef(15100, m.Kind)) + " " +
               Math.Min(m.Percent, 100).ToString(CultureInfo.InvariantCulture) +
               strings.Get(new TextRef(104, 4)) + strings.Get(new TextRef(80, 10)) + m.Target.Name;
    }

    /// <inheritdoc/>
    public override string Text(UiAssets assets) => Describe(assets, Mission);

    /// <inheritdoc/>
    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        // Fills the whole row with color 0 first; the text is then drawn on top in the selected or
        // normal color.
        target.FillRect(x, y, width, Height, (byte)0);
        assets.Fonts.ForIndex(1).Draw(target, Text(assets), x + 1, y + 10,
            color: selected ? (byte)255 : (byte)9);
    }
}

/// <summary>One trade package in the treaty package list.</summary>
public sealed class PackageRow(TradePackage package) : TextRow
{
    /// <summary>The package it shows.</summary>
    public TradePackage Package { get; } = package;

    /// <inheritdoc/>
    public override string Text(UiAssets assets)
    {
        // Gift takes precedence when both flags are set; a package that is neither a gift nor a
        // demand uses key 4.
        int key = Package.IsGift ? 2 : Package.IsDemand ? 3 : 4;
        return assets.Strings.Get(new TextRef(85, key)) + Package.Proposer.Name;
    }
}
