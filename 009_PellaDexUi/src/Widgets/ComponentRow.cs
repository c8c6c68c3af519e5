using System;
using System.Globalization;
using PellaDex.Render;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>A technology component on the design builder. It shows the tech's name from
/// list 100000 + Id, and its size and cost scaled by the player's level. A fitted
/// component shows its count, with size and cost multiplied by it.</summary>
public sealed class ComponentRow : ListRow
{
    /// <summary>
    /// Sort codes the list hands to Compare. Any other code makes every pair compare equal.
    /// </summary>
    public const int SortByName = 200;   // COMP_NAME
    public const int SortBySpace = 201;   // COMP_SPACE
    public const int SortByCost = 202;   // COMP_COST
    public const int SortByCount = 203;   // COMP_COUNT

    private const byte SelectedColor = 14;
    private const byte PlainColor = 25;

    private readonly string _name;
    private readonly bool _countOnly;
    private readonly byte? _color;
    private readonly byte? _selectedColor;

    public TechInfo Tech { get; }
    public int Count { get; }
    public int Size { get; }
    public int Cost { get; }
    /// <summary>The component this row fits, or none for an available component.</summary>
    public Component? Fitted { get; }

    /// <summary>Every row is fifteen points deep.</summary>
    public override int Height => 15;

    /// <summary>
    /// Size and cost arrive already scaled by the player's level, and for a fitted row by the count
    /// as well. Draw prints them as given.
    /// </summary>
    private ComponentRow(TechInfo tech, string name, int count, int size, int cost,
                         bool countOnly, Component? fitted, byte? color, byte? selectedColor)
    {
        Tech = tech;
        _name = name;
        Count = count;
        Size = size;
        Cost = cost;
        _countOnly = countOnly;
        Fitted = fitted;
        _color = color;
        _selectedColor = selectedColor;
    }

    /// <summary>
    /// Tech names live in list 100000 onward, one entry per tech Id. Tech 42 reads entry 0 of list
    /// 100042.
    /// </summary>
    private static string Name(UiAssets assets, TechInfo tech)
        => assets.Strings.Get(new(100000 + tech.Id, 0));

    /// <summary>An available component's row — size and cost at its level.</summary>
    public static ComponentRow Available(UiAssets assets, TechInfo tech, Player player)
        => new(tech, Name(assets, tech), 1, TechLevels.Size(tech, player),
               TechLevels.BuildCost(tech, player), countOnly: false, fitted: null, null, null);

    /// <summary>A special component's row — only its count, in colour 25 and highlight 16.</summary>
    public static ComponentRow Special(UiAssets assets, Component component, Player player)
        => new(component.Tech, Name(assets, component.Tech), component.Count,
               TechLevels.Size(component.Tech, player), TechLevels.BuildCost(component.Tech, player),
               countOnly: true, component, (byte)25, (byte)16);

    /// <summary>The fitted table's row, scaled by the count of the component.</summary>
    public static ComponentRow FittedRow(UiAssets assets, Component component, Player player)
        => new(component.Tech, Name(assets, component.Tech), component.Count,
               TechLevels.Size(component.Tech, player) * component.Count,
               TechLevels.BuildCost(component.Tech, player) * component.Count,
               countOnly: false, fitted: component, null, null);

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Special rows also carry Fitted but are count-only, so they take the small-font path
        // below. Only FittedRow rows reach the four-column table.
        if (Fitted is not null && !_countOnly)
        {
            // The fitted table draws its rows in font 1.
            var font = assets.Fonts.ForIndex(1);
            // Places the baseline at the row's foot, less the font's descent. A line height of 12
            // with ascent 9 puts the baseline at y + 12.
            var lineY = y + Height - (font.LineHeight - font.AscentFor(0));
            var color = selected ? SelectedColor : PlainColor;
            font.Draw(target, Count.ToString(invariant), x + 22, lineY, 0, TextAlign.Center, color);
            font.Draw(target, _name, x + 50, lineY, 0, TextAlign.Left, color);
            font.Draw(target, Size.ToString(invariant), x + 233, lineY, 0, TextAlign.Right, color);
            font.Draw(target, Cost.ToString(invariant), x + 276, lineY, 0, TextAlign.Right, color);
            return;
        }

        var small = assets.Fonts.ForIndex(0);
        var y_ = y + Height - (small.LineHeight - small.AscentFor(0));
        // Only Special rows set their own colours (25 plain, 16 selected). Every other row falls
        // back to 25 and 14.
        byte tone = selected
            ? _selectedColor ?? SelectedColor
            : _color ?? PlainColor;
        small.Draw(target, _name, x + 4, y_, 0, TextAlign.Left, tone);
        // A count-only row shows the count in place of size and cost.
        if (_countOnly)
        {
            small.Draw(target, Count.ToString(invariant), x + 150, y_, 0, TextAlign.Left, tone);
            return;
        }

        small.Draw(target, Size.ToString(invariant), x + 175, y_, 0, TextAlign.Right, tone);
        small.Draw(target, Cost.ToString(invariant), x + 215, y_, 0, TextAlign.Right, tone);
    }

    public override int Compare(ListRow other, int sortCode)
    {
        // Rows of another kind never order against a component row.
        if (other is not ComponentRow second)
        {
            return 0;
        }

        // Ordinal comparison orders by character code, so case and culture do not change the
        // order.
        int byName = string.CompareOrdinal(_name, second._name);
        return sortCode switch
        {
            // Name, then count descending, then size.
            SortByName => byName != 0
                ? byName
                : second.Count != Count ? second.Count.CompareTo(Count) : Size.CompareTo(second.Size),
            SortBySpace => Size != second.Size
                ? Size.CompareTo(second.Size) : byName,
            SortByCost => Cost != second.Cost
                ? Cost.CompareTo(second.Cost) : byName,
            SortByCount => second.Count != Count
                ? second.Count.CompareTo(Count) : byName,
            _ => 0,
        };
    }
}
