/*
 * Draws the statistics panel for one technology. The two pseudo ids HullText and ArmorText draw a
 * wrapped text entry in place of any stats. For a real tech, the type of its Details picks a list
 * of rows. Each row pairs a caption entry from list 18002 with a preformatted value, and DrawRows
 * lays the rows out in two columns. The fighter and installation branches draw for themselves and
 * return early, so DrawRows runs at most once per frame.
 */
using System.Globalization;
using PellaDex.Data.Tables;
using PellaDex.Data.Text;
using PellaDex.Data.Tables.Tech;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

/// <summary>Tech-infoview2 left-pane content for the selected technology (captions from string list 18002).</summary>
public sealed class TechStatsPane(ViewNode node, int left, int top) : Pane(node, left, top)
{
    /// <summary>
    /// -1 means no tech. Draw draws nothing when the id is negative or when Assets.Tech finds no
    /// entry for it.
    /// </summary>
    public int TechId { get; set; } = -1;

    /// <summary>Entry of the hull or armor text shown when TechId is HullText or ArmorText.</summary>
    public int Extra { get; set; }

    private const byte TextColor = 25;
    /// <summary>
    /// Pseudo ids that Draw checks before any tech lookup, so they never reach Assets.Tech.
    /// </summary>
    public const int HullText = 1000;
    public const int ArmorText = 1001;

    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    /// <summary>
    /// Resolves entry index of string list list through the shared string table.
    /// </summary>
    private string S(int list, int index) => Assets.Strings.Get(new TextRef(list, index));

    private string Caption(int entry) => S(18002, entry);

    /// <summary>
    /// Invariant grouping with no decimals, so 12345 becomes "12,345" and 0 stays "0".
    /// </summary>
    private static string Number(int value) => value.ToString("#,0", _invariant);

    /// <summary>A signed percentage bonus text.</summary>
    private static string Plus(int value) => "+" + Number(value) + "%";

    protected override void Draw(Framebuffer target)
    {
        if (TechId is HullText or ArmorText)
        {
            // HullText reads list 400 and ArmorText reads list 300; in both cases Extra picks the
            // entry.
            int entry = TechId == HullText ? 400 : 300;
            WrappedText.Draw(target, Assets.Fonts.ForIndex(1), S(entry, Extra),
                Left, Top + 10, Width, Height - 10, 0, 0, TextColor, 0);
            return;
        }
        if (TechId < 0 || Assets.Tech(TechId) is not { } tech)
        {
            return;
        }
        // The order of Add calls is the top-to-bottom order on screen.
        var rows = new List<(int Caption, string Value)>();

        switch (tech.Details)
        {
            case StarDrive engine:
                rows.Add((0, Number(engine.Rating)));
                // A MaxHullClass of 2 picks entry 8 of list 20005 and 3 picks entry 9; any other
                // value, including 1, falls to entry 11.
                rows.Add((1, S(20005, engine.MaxHullClass == 2
                    ? 8
                    : engine.MaxHullClass == 3 ? 9 : 11)));
                break;
            case TacticalDrive drive:
                rows.Add((2, Number(drive.CombatSpeed)));
                rows.Add((3, Plus(drive.DefenseBonus)));
                break;
            case TargetingSensor sensor:
                // Range buckets: 500 gives caption 36, 600 gives 35 and 751 or more gives 34.
                rows.Add((4,
                    Caption(sensor.Range < 501 ? 36
                        : sensor.Range < 751 ? 35 : 34)));
                rows.Add((5, Plus(sensor.AccuracyBonus)));
                rows.Add((6, Number(sensor.TargetsTracked)));
                break;
            case Ecm ecm:
                // The strength is shown as a negative percentage, so 15 becomes "-15%".
                rows.Add((7, "-" + Number(ecm.Strength) + "%"));
                break;
            case ShipWeapon weapon:
                rows.Add((26, Caption(weapon.WeaponType == 0 ? 30
                    : weapon.WeaponType == 1 ? 31 : 32)));
                // The furthest range slot holding at least 1 damage picks the caption. For
                // example, [8,4,0,0] stops at slot 1 and gives 35. DamageByRange needs at least
                // four slots.
                rows.Add((9, Caption(weapon.DamageByRange[3] >= 1 ? 33
                    : weapon.DamageByRange[2] >= 1 ? 34
                    : weapon.DamageByRange[1] >= 1 ? 35 : 36)));
                rows.Add((10, Number(weapon.DamageByRange[0])));
                rows.Add((11, Plus(weapon.Accuracy)));
                // Reload buckets: 85 and up give 37, 65–84 give 38, 25–64 give 39, 5–24 give 40
                // and below 5 give 41. For example, 70 gives 38.
                rows.Add((27, Caption(weapon.Reload >= 85 ? 37
                    : weapon.Reload >= 65 ? 38
                    : weapon.Reload >= 25 ? 39
                    : weapon.Reload >= 5 ? 40 : 41)));
                // Only a Tracking value of exactly 255 selects entry 43.
                rows.Add((28, Caption(weapon.Tracking == 255 ? 43 : 42)));
                break;
            case Shield shield:
                rows.Add((44, Number(shield.Percentereduction) + "%"));
                rows.Add((15, Number(shield.Capacity)));
                rows.Add((18, Number(shield.Regeneration)));
                rows.Add((17, Caption(shield.IsField == 0 ? 43 : 42)));
                break;
            case Fighter fighter:
                rows.Add((19, Number(fighter.Speed)));
                rows.Add((22, Number(fighter.Defense)));
                rows.Add((23, Number(fighter.HitPoints)));
                // Caption 20 with an empty value heads the weapon lines. Rows 0–3 fall at
                // Top+10..52, so the names at Top+66 and Top+80 keep the same 14px pitch.
                rows.Add((20, ""));
                DrawRows(target, rows);
                BitmapText weaponFont = Assets.Fonts.ForIndex(6);
                if (fighter.Weapon1 > 0)
                {
                    // A weapon id of 0 or less draws nothing. Otherwise the name is entry 0 of
                    // list 100000+id.
                    weaponFont.Draw(target, S(100000 + fighter.Weapon1, 0), Left + 10, Top + 66, 0, 0, TextColor, 0);
                }
                if (fighter.Weapon2 > 0)
                {
                    weaponFont.Draw(target, S(100000 + fighter.Weapon2, 0), Left + 10, Top + 80, 0, 0, TextColor, 0);
                }
                // Returning here skips the DrawRows call at the end, which would otherwise draw
                // the rows a second time.
                return;
            case Armor armor:
                rows.Add((24, Number(armor.MaxHullClass)));
                // One decimal place in invariant form, so 1.5 becomes "1.5".
                rows.Add((25, armor.StructureMultiplier.ToString("0.0", _invariant)));
                break;
            case Installation:
                // Entry 1 of the tech's own 100000+TechId list, drawn with alignment 1 where the
                // hull and armor text use 0.
                WrappedText.Draw(target, Assets.Fonts.ForIndex(1), S(100000 + TechId, 1),
                    Left, Top + 10, Width, Height - 10, 0, 1, TextColor, 0);
                return;
        }

        // A Details type not matched above leaves rows empty, and nothing is drawn.
        DrawRows(target, rows);
    }

    private void DrawRows(Framebuffer target, List<(int Caption, string Value)> rows)
    {
        BitmapText font = Assets.Fonts.ForIndex(1);
        for (int i = 0; i < rows.Count; i++)
        {
            // Rows sit 14px apart, so row 2 has its baseline at Top+38.
            int by = Top + 10 + 14 * i;
            font.Draw(target, Caption(rows[i].Caption), Left + 2, by, 0, 0, TextColor, 0);
            // Alignment 2 anchors the value on the right edge, so values line up on the right
            // whatever their length.
            font.Draw(target, rows[i].Value, Left + Width, by, 0, 2, TextColor, 0);
        }
    }
}
