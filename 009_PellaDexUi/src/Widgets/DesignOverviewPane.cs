using System;
using System.Globalization;
using PellaDex.Render;
using PellaDex.Data.Views;
using PellaDex.Data.Tables.Tech;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>The design builder's overview table — the design's hull, strength and
/// structure, then one column each for the star drive, tactical drive, shield, ECM and
/// targeting, with dashes where a design does not carry a system. The captions draw in
/// the title colour when filled, dimmed otherwise.</summary>
public sealed class DesignOverviewPane : Pane
{
    private const byte CaptionColor = 105;   // BUILD_TITLE_COLOR
    private const byte ValueColor = 25;   // BUILDCOLR
    private const byte MissingColor = 18;   // BUILD_EMPTY_COLOR
    private const string Empty = "--";
    /// <summary>
    /// List 26300 holds the overview's captions, reached by entry number.
    /// </summary>
    private const int OverviewList = 26300;

    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    public DesignOverviewPane(ViewNode node, int left, int top) : base(node, left, top)
    {
    }

    /// <summary>The design the table shows, and the tech catalogue it reads with.</summary>
    public Design? Design { get; set; }

    public Func<int, TechInfo>? TechById { get; set; }

    private string S(int list, int entry) => Assets.Strings.Get(new(list, entry));

    protected override void Draw(Framebuffer target)
    {
        int ox = Left, oy = Top;
        var small = Assets.Fonts.ForIndex(1);   // DESIGN_OVERVIEW_FONT
        var big = Assets.Fonts.ForIndex(3);   // DESIGN_TITLE_FONT

        void Text(string text, int x, int line) => small.Draw(
            target, text, ox + x, oy + line, 0, TextAlign.Left, ValueColor);

        // The captions draw in the title colour when the design carries what they stand
        // for, the missing colour otherwise.
        void Caption(int entry, int x, int line, bool filled) => small.Draw(
            target, S(OverviewList, entry), ox + x, oy + line, 0, TextAlign.Left,
            filled ? CaptionColor : MissingColor);

        // Titles and the structure caption draw before the null check, so an empty builder still
        // shows the bare table.
        big.Draw(target, S(OverviewList, 16), ox + 3, oy + 13, 1, TextAlign.Left, CaptionColor);
        small.Draw(target, S(OverviewList, 17), ox + 3, oy + 34, 0, TextAlign.Left, CaptionColor);
        small.Draw(target, S(20000, 35), ox + 169, oy + 13, 0, TextAlign.Left, CaptionColor);
        small.Draw(target, S(OverviewList, 18), ox + 15, oy + 49, 0, TextAlign.Left, ValueColor);
        var design = Design;
        if (design is null)
        {
            return;
        }

        // Hull names sit in list 26000 starting at entry 27. Type 2 reads entry 29.
        big.Draw(target, S(26000, design.Type + 27), ox + 70, oy + 13,
                 1, TextAlign.Left, ValueColor);
        // Without a catalogue the strength cannot be summed and reads "0".
        small.Draw(target, TechById is { } catalogue ? design.Strength(catalogue).ToString(_invariant) : "0",
                   ox + 245, oy + 13, 0, TextAlign.Left, ValueColor);
        small.Draw(target, design.MaxStructure.ToString(_invariant), ox + 70, oy + 49, 0, TextAlign.Left, ValueColor);

        // Interstellar drive — its rating.
        string suffix = S(109, 2);
        var star = design.StarDrive;
        if (star is not null)
        {
            Text(S(OverviewList, 20), 15, 86);
            Text(star.Tech.DriveRating.ToString(_invariant), 70, 86);
        }
        else
        {
            Text(Empty, 15, 86);
        }

        // Each caption is drawn after its values. It takes the title colour only when the design
        // carries that system.
        Caption(19, 3, 71, design.StarDrive is not null);

        // Tactical drive — speed = combat speed, defence = the bonus.
        var tactical = design.TacticalDrive;
        if (tactical is not null)
        {
            Text(S(OverviewList, 22), 15, 123);
            Text(tactical.Tech.CombatSpeed.ToString(_invariant), 70, 123);
            Text(S(OverviewList, 23), 15, 138);
            Text("+" + tactical.Tech.DefenseBonus.ToString(_invariant) + suffix, 70, 138);
        }
        else
        {
            Text(Empty, 15, 123);
            Text(Empty, 15, 138);
        }

        Caption(21, 3, 108, design.TacticalDrive is not null);

        // Shield — the percentage when it has no capacity, else the capacity.
        var shield = design.Shield;
        if (shield is not null)
        {
            // A shield with zero capacity shows its percentage behind caption 1 of list 70. Any
            // other shield shows its capacity behind caption 2.
            string percentage = shield.Tech.ShieldCapacity == 0
                ? S(70, 1) + shield.Tech.ShieldPercent.ToString(_invariant) + suffix
                : S(70, 2) + shield.Tech.ShieldCapacity.ToString(_invariant);
            Text(percentage, 180, 49);
        }
        else
        {
            Text(Empty, 180, 49);
        }

        Caption(25, 169, 34, design.Shield is not null);

        // ECM computer.
        var ecm = design.Ecm;
        Text(ecm is null ? Empty
            : S(OverviewList, 23) + " +" + ecm.Tech.EcmStrength.ToString(_invariant) + suffix,
            179, 86);
        Caption(29, 169, 71, design.Ecm is not null);

        // Targeting — accuracy, and the number of targets the sensor tracks.
        var targeting = design.Targeting;
        if (targeting is not null)
        {
            Text(S(OverviewList, 27), 179, 123);
            Text(S(OverviewList, 28), 179, 138);
            Text("+" + targeting.Tech.SensorAccuracy.ToString(_invariant) + suffix, 228, 123);
            int tracked = Tracked(targeting.Tech);
            Text(tracked.ToString(_invariant), 228, 138);
        }
        else
        {
            Text(Empty, 179, 121);
            Text(Empty, 179, 138);
        }

        Caption(26, 169, 108, design.Targeting is not null);
    }

    /// <summary>
    /// Returns 0 when the tech has no entry or its details are not a targeting sensor.
    /// </summary>
    private int Tracked(TechInfo sensor)
        => Assets.Tech(sensor.Id)?.Details is TargetingSensor details ? details.TargetsTracked : 0;
}
