/*
 * Draws a star's name followed by four governor values shown as percents. Nothing is drawn when
 * the advisor is not a governor.
 */
using System.Globalization; 
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Numerics;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>A per-star governor row — the star's name and four percents.</summary> 
public sealed class GovernorRow : ListRow 
{
    /// <summary>
    /// Each entry is a column x offset and the code passed to Governor.Value. The codes run 2, 0,
    /// 1, 3 from left to right.
    /// </summary>
    private static readonly (int X, int Code)[] _columns = [ 
        (155, 2), 
        (211, 0), 
        (271, 1), 
        (330, 3) 
    ]; 

    private readonly string _star; 

    public GovernorRow(Advisor governor, string star) 
    { 
        Governor = governor; 
        _star = star; 
    } 

    public Advisor Governor { get; } 

    public override void Draw(Framebuffer target, UiAssets assets, int x, int y, int width, bool selected) 
    {
        if (!Governor.IsGovernor) 
        return; 
        BitmapText font = assets.Fonts.ForIndex(0); 
        byte color = selected ? (byte)0xFF : (byte)0x09; 
        int baseline = y + 10; 
        // The star name has a fixed string from the string table appended.
        font.Draw(target, _star + assets.Strings.Get(new TextRef(107, 6)), x + 1, baseline,
            0, 0, color, 0); 
        foreach ((int column, int code) in _columns) 
            font.Draw(target, Percent(assets, Governor.Value(code)), x + column, baseline, 
                0, 2, color, 0); 
    } 

    /// <summary>The percent — X87 rounding, plus the percent sign.</summary> 
    public static string Percent(UiAssets assets, double value) 
        => X87.ToInt(value * 100).ToString("#,0", CultureInfo.InvariantCulture) 
            + assets.Strings.Get(new TextRef(109, 2)); 

    /// <summary>
    /// Returns 1 for every pair and every sort code.
    /// </summary>
    public override int Compare(ListRow other, int sortCode) => 1; 
} 
