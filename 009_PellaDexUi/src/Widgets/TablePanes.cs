using PellaDex.Data;
using PellaDex.Data.Views;
using PellaDex.Forms;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// The technology picture: an animated advance, a hull class in the fleet's
/// color, or a level of armor, centered in the pane.
/// </summary>
public sealed class TechPicturePane : Pane
{
    /// <summary>
    /// One frame every 66 ms for all three modes.
    /// </summary>
    const int FrameTime = 66;
    /// <summary>
    /// Advances and armor levels run 36 frames each.
    /// </summary>
    const int Frames = 36;

    /// <summary>The frames of a hull animation.</summary>
    const int ShipFrames = 32;

    /// <summary>
    /// What is drawn: 1 an advance, 2 a hull class, 3 a level of armor; any
    /// other mode draws nothing.
    /// </summary>
    public int Mode { get; set; } = 1;

    /// <summary>The hull class or armor level, or -1 before one is chosen.</summary>
    public int Value { get; set; } = -1;

    /// <summary>
    /// Set only by Tick. Before the first tick it is 0, so the first frame shows.
    /// </summary>
    long _now;
    public TechPicturePane(ViewNode node, int left, int top) : base(node, left, top) { }
    public TechInfo? Tech { get; set; }
    public int FleetColor { get; set; }

    /// <summary>
    /// The first armor picture; each level is fifty pictures further on.
    /// </summary>
    public int ArmorPicture { get; set; }

    protected internal override void Tick(long now) => _now = now;

    protected override void Draw(Framebuffer target)
    {
        var step = (int)(_now / FrameTime);
        var (cx, cy) = (Left + Width / 2, Top + Height / 2);
        switch (Mode)
        {
            case 1 when Tech is { } tech:
                MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Tech)
                    .Get(tech.Picture + step % Frames), cx, cy);
                break;
            // Hull classes 0 to 5. Class 2 in fleet color 1 at step 40 is (2 + 10) * 100 + 1_001 +
            // 8 = 2_209.
            case 2 when Value is >= 0 and < 6:
                MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Ships)
                    .Get((Value + FleetColor * 10) * 100 + 1_001 +
                         step % ShipFrames), cx, cy);
                break;
            // Armor levels 0 to 4.
            case 3 when Value is >= 0 and < 5:
                MapPane.DrawCentered(target, Assets.Pictures(ImageSet.Tech)
                    .Get(ArmorPicture + Value * 50 + step % Frames), cx, cy);
                break;
        }
    }
}

/// <summary>
/// A row of the research list: the name, the group, and the cost, or a fixed
/// text once the technology is known. The columns sort by name, type, or
/// cost, ties by name.
/// </summary>
public sealed class TechRow(TechInfo tech, int cost, bool known, bool researching)
    : ListRow
{
    public TechInfo Tech { get; } = tech;
    public int Cost { get; } = cost;
    public bool Known { get; } = known;
    public bool Researching { get; } = researching;
    /// <summary>
    /// Any other sort code sorts by name.
    /// </summary>
    public const int SortByName = 400;
    public const int SortByType = 401;
    public const int SortByCost = 402;

    public override int Height => 18;

    /// <summary>
    /// Empty until Named runs. Before that all rows tie on name and group and draw blank text.
    /// </summary>
    string _name = "", _group = "";

    public TechRow Named(UiAssets assets)
    {
        // Technology names are keyed by 100_000 plus the technology id.
        _name = assets.Strings.Get(new TextRef(100_000 + Tech.Id, 0));
        _group = assets.Strings.Get(new TextRef(105, Tech.ResearchGroup));
        return this;
    }

    public override void Draw(Framebuffer target, UiAssets assets,
                              int x, int y, int width, bool selected)
    {
        var font = assets.Fonts.ForIndex(1);
        // Rows being researched take their own colors.
        var color = selected
            ? (Researching ? (byte)16 : (byte)14)
            : (Researching ? (byte)55 : (byte)26);
        // With a line height of 14 and an ascent of 11, text is drawn at y + 15.
        var top = y + Height - (font.LineHeight - font.AscentFor(0));
        font.Draw(target, _name, x + 3, top, 0, 0, color, 0);
        font.Draw(target, _group, x + 282 + Grown, top, 0, 2, color, 0);
        var figure = Known
            ? assets.Strings.Get(new TextRef(108, 1))
            : Cost.ToString(System.Globalization.CultureInfo.InvariantCulture);
        font.Draw(target, figure, x + 363 + Grown, top, 0, 2, color, 0);
    }

    public override int Compare(ListRow other, int sortCode)
    {
        // Rows of any other type compare equal.
        if (other is not TechRow that) return 0;
        // Ordinal comparison, so case counts and the culture plays no part.
        var byName = string.CompareOrdinal(_name, that._name);
        var result = sortCode switch
        {
            SortByType => string.CompareOrdinal(_group, that._group),
            SortByCost => Cost.CompareTo(that.Cost),
            _ => byName,
        };
        // Equal group or cost falls back to name. Rows with the same name compare equal.
        return result == 0 ? byName : result;
    }
}
