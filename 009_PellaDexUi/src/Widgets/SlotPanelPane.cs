/*
 * Draws a panel describing one ship-system technology: its name centred near the top, then a label
 * and value row for each statistic of its detail type. A missing or non-positive TechId shows a
 * single placeholder string instead. Labels come from string list 18002, and values are formatted
 * numbers or further looked-up strings.
 */
using System.Globalization;
using PellaDex.Data.Tables;
using PellaDex.Data.Tables.Tech;
using PellaDex.Data.Views;
using PellaDex.Render;

namespace PellaDex.Ui.Widgets;

public sealed class SlotPanelPane : Pane
{
    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    public SlotPanelPane(ViewNode node, int left, int top)
        : base(node, left, top)
    {
    }

    public int TechId { get; set; }

    private string S(int list, int entry) => Assets.Strings.Get(new TextRef(list, entry));
    /// <summary>
    /// Groups thousands with commas in the invariant culture, so 12345 becomes "12,345".
    /// </summary>
    private static string Number(int value) => value.ToString("#,0", _invariant);

    protected override void Draw(Framebuffer target)
    {
        var font = Assets.Fonts.ForIndex(3);
        var centre = Left + Width / 2;
        if (TechId <= 0 || Assets.Tech(TechId) is not { } tech)
        {
            font.Draw(target, S(75, 5), centre, Top + 50, 1, 1, 18);
            return;
        }

        // The name comes from list 100000 plus the tech id, entry 0.
        font.Draw(target, S(100000 + TechId, 0), centre, Top + 30, 1, 1, 14);

        // Each entry pairs a label entry in list 18002 with its value text, and detail types not
        // listed yield no rows, leaving only the name. Sensor range picks entry 36 below 501, 35
        // below 751 and 34 otherwise.
        var rows = tech.Details switch
        {
            StarDrive drive => new[]
            {
                (0, Number(drive.Rating)),
                (1, S(20005, drive.MaxHullClass switch { 2 => 8, 3 => 9, _ => 11 })),
            },

            TacticalDrive tactical => new[]
            {
                (2, Number(tactical.CombatSpeed)),
                (3, "+" + Number(tactical.DefenseBonus) + "%"),
            },

            TargetingSensor sensor => new[]
            {
                (4, S(18002, sensor.Range < 501 ? 36 : sensor.Range < 751 ? 35 : 34)),
                (5, "+" + Number(sensor.AccuracyBonus) + "%"),
                (6, Number(sensor.TargetsTracked)),
            },

            Ecm ecm => new[] { (7, "-" + Number(ecm.Strength) + "%") },

            PellaDex.Data.Tables.Tech.Shield shield => new[]
            {
                (44, Number(shield.Percentereduction) + "%"),
                (15, Number(shield.Capacity)),
                (18, Number(shield.Regeneration)),
            },

            _ => System.Array.Empty<(int, string)>(),
        };
        for (var i = 0; i < rows.Length; i++)
        {
            // Rows start 60 pixels down and are 22 apart, so the third row sits at Top plus 104;
            // labels start 20 pixels in from the left and values end 20 pixels in from the right.
            var y = Top + 60 + 22 * i;
            font.Draw(target, S(18002, rows[i].Item1), Left + 20, y, 0, 0, 25);
            font.Draw(target, rows[i].Item2, Left + Width - 20, y, 0, 2, 25);
        }
    }
}
