using System;
using System.Globalization;
using System.Linq;
using PellaDex.Render;
using PellaDex.Data.Views;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Widgets;

/// <summary>The design builder's preview pane — the design's animated picture, stepping
/// one of its thirty-two frames every 66 ms, with the ship's class, structure, armament,
/// range, speed and strength read below it, and the build cost under them.</summary>
public sealed class DesignPreviewPane : Pane
{
    private const int FrameTime = 66;   // bld_preview_time_event
    private const int FleetModeNone = 0;   // FLEET_M_NONE
    private const int FleetModeModel = 1;   // FLEET_M_MODEL
    private const int FleetModeBuilt = 2;   // FLEET_M_BUILD
    private const byte TextColor = 69;
    /// <summary>
    /// A special of this kind makes the armament line read entry 2 of list 21000 instead of entry
    /// 3.
    /// </summary>
    private const int CarrierKind = 2;
    /// <summary>
    /// Owners of this species pay four fifths of the design's cost.
    /// </summary>
    private const int DiscountSpecies = 5;

    private static readonly CultureInfo _invariant = CultureInfo.InvariantCulture;

    /// <summary>The text layout the pane draws — one of <see cref="FleetModeNone"/> /
    /// <see cref="FleetModeModel"/> / <see cref="FleetModeBuilt"/>, <see cref="FleetModeBuilt"/>
    /// at first.</summary>
    public int Mode { get; set; } = FleetModeBuilt;

    /// <summary>The design the pane shows.</summary>
    public Design? Design { get; set; }

    /// <summary>The catalogue the design's strength sums its weapons with.</summary>
    public System.Func<int, TechInfo>? TechById { get; set; }

    /// <summary>
    /// Last clock reading passed to Tick. The picture frame is derived from it at draw time.
    /// </summary>
    private long _now;

    public DesignPreviewPane(ViewNode node, int left, int top) : base(node, left, top)
    {
    }

    protected internal override void Tick(long now) => _now = now;

    protected override void Draw(Framebuffer target)
    {
        var design = Design;
        var owner = design?.Owner;
        var techById = TechById;
        // Nothing draws until design, owner and catalogue are all set.
        if (design is null || owner is null || techById is null)
        {
            return;
        }

        // The picture steps one frame per frame time, out of the owner's fleet colour bank.
        const int FrameCount = 32;
        // At 66 ms per frame, a clock of 2200 gives 33 % 32 = frame 1. The cycle repeats every
        // 2112 ms.
        int frame = (int)((_now / FrameTime) % FrameCount);
        // Each fleet colour owns a bank of ten hulls with a hundred slots each, and frames start
        // at 1. Type 3, fleet colour 2, frame 5 gives (3 + 30) * 100 + 6 = 3306.
        int sprite = (design.Type + (owner.FleetColor + 1) * 10) * 100 + frame + 1;
        var assets = Assets;

        // The model and fleet views place the picture right of centre and use their own text
        // layout.
        if (Mode != FleetModeBuilt)
        {
            MapPane.DrawCentered(target,
                assets.Pictures(ImageSet.Combat).Get(sprite),
                Left + Width / 2 + 43, Top + Height / 2 - 20);
            DrawFleetLayout(target, design, owner, techById);
            return;
        }

        MapPane.DrawCentered(target, assets.Pictures(ImageSet.Combat).Get(sprite),
                             Left + Width / 2, Top + Height / 2 + 70);
        int ox = Left, oy = Top;
        var big = assets.Fonts.ForIndex(2);   // DESIGN_TITLE_FONT
        big.Draw(target, design.ClassName + ": " + design.Name, ox + 73, oy + 14,
                 1, TextAlign.Center, TextColor);

        // The read-out lines, each a caption of list 21000 paired with its value.
        bool carrier = design.Specials.Any(c => c.Tech.Kind == CarrierKind);
        (int index, string text, int y)[] rows =
        [
            (0, design.Structure.ToString(_invariant) + Str(108, 4) + design.MaxStructure.ToString(_invariant), 32),
            (1, Str(21000, carrier ? 2 : 3), 48),
            (9, design.DriveRange().ToString(_invariant), 64),
            (4, design.CombatSpeed().ToString("0.##", _invariant), 80),
            (13, design.Strength(techById).ToString(_invariant), 96),
        ];

        var mini = assets.Fonts.ForIndex(1);   // PREV_SHIELD_FONT
        foreach (var (index, text, y) in rows)
        {
            mini.Draw(target, Str(21000, index), ox + 18, oy + y, 0, TextAlign.Left, TextColor);
            mini.Draw(target, text, ox + 87, oy + y, 0, TextAlign.Left, TextColor);
        }

        // The build cost, and the cost at four fifths for the discounted species.
        double cost = owner.Species.Is(DiscountSpecies) ? design.Cost * 0.8 : design.Cost;
        mini.Draw(target, Str(21000, 10), ox + 12, oy + 114, 1, TextAlign.Left, TextColor);
        // The first cost line prints BuildCost(). The second prints Cost, scaled for the
        // discounted species.
        mini.Draw(target, design.BuildCost().ToString(_invariant), ox + 97, oy + 114, 1, TextAlign.Left, TextColor);
        mini.Draw(target, Str(21000, 11), ox + 12, oy + 130, 1, TextAlign.Left, TextColor);
        mini.Draw(target, ((int)cost).ToString(_invariant), ox + 97, oy + 130, 1, TextAlign.Left, TextColor);
    }

    /// <summary>The model and fleet views' read-out lines, fourteen points apart:
    /// structure, experience for the fleet, armament, range for the model, speed and
    /// strength, then the design's class and name.</summary>
    private void DrawFleetLayout(
        Framebuffer target, Design design, Player owner, System.Func<int, TechInfo> techById)
    {
        int ox = Left;
        int y = Top;
        string armament = Str(21000, design.Specials.Any(
            c => c.Tech.Kind == CarrierKind) ? 2 : 3);
        string structure = design.Structure.ToString(_invariant) + Str(108, 4) + design.MaxStructure.ToString(_invariant);
        string speed = design.CombatSpeed().ToString("0.0", _invariant);
        string strength = design.Strength(techById).ToString(_invariant);
        (string text, string value)[] rows = Mode == FleetModeNone
            ? [
                (Str(21000, 0), structure),
                (Str(20002, 7), Str(20002, design.ExperienceLevel)),
                (Str(21000, 1), armament), (Str(21000, 4), speed), (Str(21000, 13), strength),
            ]
            : [
                (Str(21000, 0), structure), (Str(21000, 1), armament),
                (Str(21000, 9), design.DriveRange().ToString(_invariant)),
                (Str(21000, 4), speed), (Str(21000, 13), strength),
            ];

        var font = Assets.Fonts.ForIndex(1);   // PREV_SHIELD_FONT
        for (int index = 0; index < rows.Length; index++)
        {
            font.Draw(target, rows[index].text, ox, y + 10 + 14 * index, 0, TextAlign.Left, TextColor);
            font.Draw(target, rows[index].value, ox + 70, y + 10 + 14 * index, 0, TextAlign.Left, TextColor);
        }

        const int Title = 2;   // DESIGN_TITLE_FONT
        // Centred over the pane's horizontal middle, below the read-out lines.
        Assets.Fonts.ForIndex(Title).Draw(
            target, design.ClassName + ": " + design.Name, (ox + ox + Width) / 2, y + 121,
            1, TextAlign.Center, TextColor);

        // The model's build cost, and the cost at four fifths for the discounted species.
        if (Mode == FleetModeModel)
        {
            double cost = owner.Species.Is(DiscountSpecies) ? design.Cost * 0.8 : design.Cost;
            font.Draw(target, Str(21000, 10), ox + 35, y + 149, 1, TextAlign.Left, TextColor);
            font.Draw(target, design.BuildCost().ToString(_invariant), ox + 122, y + 149,
                      1, TextAlign.Left, TextColor);
            font.Draw(target, Str(21000, 11), ox + 35, y + 165, 1, TextAlign.Left, TextColor);
            font.Draw(target, ((int)cost).ToString(_invariant), ox + 122, y + 165, 1, TextAlign.Left, TextColor);
        }
    }

    private string Str(int list, int index) => Assets.Strings.Get(new(list, index));
}
