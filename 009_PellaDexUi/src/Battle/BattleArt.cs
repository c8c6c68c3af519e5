/*
 * Maps battle objects to sprite and sound ids by arithmetic on their state (ship type and frame,
 * orbital count, fighter look, shot effect, effect kind and age) over fixed base ids and readonly
 * tables. No method keeps state, so calls can come in any order. Tables indexed by weapon effect
 * are clamped, so out-of-range effects reuse the first or last entry.
 */
using System;
using System.Collections.Generic;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Players;

namespace PellaDex.Ui.Battle;

internal static class BattleArt
{
    /// <summary>
    /// Each weapon effect has a first sprite id and a frame count. Entries from 27000 to below
    /// 30000 animate over time; the others pick a heading frame.
    /// </summary>
    private static readonly (int First, int Frames)[] _shots =
    [
        (25000, 32), (25050, 32), (25100, 32), (25150, 32), (25200, 32), (25250, 32), (27000, 8), (27020, 1),
        (27040, 1), (27060, 8), (27080, 8), (27100, 4), (27120, 8), (27140, 4), (27160, 8), (27180, 5), (27200, 5),
        (27220, 8), (27240, 8), (27260, 4), (27280, 4), (27300, 4), (27320, 4), (27340, 4), (27360, 4), (27380, 4),
        (27400, 4), (27420, 8), (27440, 4), (30000, 32), (30100, 32), (30200, 32), (30300, 32), (30400, 32), (30500, 32),
        (35000, 32), (35100, 32), (35200, 32), (35300, 32), (35400, 32), (35500, 32), (35600, 32), (35700, 32),
        (35800, 32), (35900, 32)
    ];

    private static readonly int[] _shotSounds =
    [
        31010, 31010, 31340, 31000, 31000, 31000, 31040, 31040, 31040, 31040, 31040, 31310, 31310, 31310, 31300,
        31300, 31300, 31310, 31330, 31310, 31340, 31340, 31020, 31020, 31020, 31020, 31310, 31350, 31030, 31200,
        31200, 31210, 31210, 31230, 31220, 31200, 31200, 31200, 31210, 31210, 31230, 31230, 31230, 31220, 31240
    ];

    private static readonly int[] _explosions =
    [
        21000, 21050, 21100, 21200, 21250, 21300, 21400, 21450, 21500
    ];

    private static readonly int[] _blockEffects =
    [
        22100, 22250, 22400, 22550, 22150, 22300, 22450, 22600, 22200, 22350, 22500, 22650
    ];

    public const int EngineFrames = 50;
    public const int Mask = 100000;
    public const int HealthBack = 20002;
    public const int HealthFill = 20003;
    public const int MinimapDot = 20000;
    public const int MinimapPlanet = 20510;
    public const int Mine = 19050;
    public const int Frames = 32;

    /// <summary>
    /// Example: fleet color 0, type 2, sprite frame 5, engines on gives 1000 + 200 + 5 + 50 = 1255.
    /// The engine offset of 50 lies past the 32 heading frames.
    /// </summary>
    public static int Ship(BattleShip ship, int fleetColor, bool engines) => (fleetColor + 1) * 1000 + ship.Ship.Type * 100 + ship.SpriteFrame + (engines ? EngineFrames : 0);

    /// <summary>
    /// The gate structures' kinds, numbered on after the ship components' (Armor is 24). Only the
    /// kinds Sim gives an orbital point (5 to 9) enter a battle today, so these draw nothing yet.
    /// </summary>
    private static class Kind
    {
        public const int WormholeProjector = 25, StargateProjector = 26, MatterTransmitter = 27,
            JumpGate = 28, WarpPoint = 29, Lighthouse = 30;
    }

    public static int Orbital(Orbital orbital) => orbital.Structure.Tech.Kind switch
    {
        Kind.WormholeProjector => Math.Min((orbital.Count + 339) * EngineFrames, 17450),
        Kind.StargateProjector => Math.Min((orbital.Count + 349) * EngineFrames, 17950),
        Kind.MatterTransmitter => Math.Min((orbital.Count + 359) * EngineFrames, 18450),
        Kind.JumpGate => Math.Min((orbital.Count + 379) * EngineFrames, 19450),
        Kind.WarpPoint => 19960,
        Kind.Lighthouse => 19910,
        _ => 0
    };

    public static int Fighter(Fighter fighter, int firstFighterId)
    {
        int tech = fighter.Tech.LookId - firstFighterId;
        // tech % 6 plus tech / 6 * 6 adds back up to tech, so tech 7 gives (1 + 1000 + 6) * 50 =
        // 50350.
        return (tech % 6 + 1000 + (tech / 6 * 6)) * EngineFrames;
    }

    public static int HeadingFrame(int heading, bool round)
    {
        // Shifting by 5.625 degrees, half of one 11.25-degree frame, centres each frame on its
        // heading. Example: heading 0 gives 0.5, which rounds to 1.0 and frame 1, or truncates to
        // frame 0.
        double raw = (heading - -5.625) * (Frames / 360d) + (round ? 0.5 : 0d);
        int frame = (int)raw;
        // A heading near 360 reaches frame 32. For example, 355 unrounded gives about 32.06, which
        // wraps to 0.
        return frame <= Frames - 1 ? frame : frame - Frames;
    }

    public static int Shot(Shot shot, int draws)
    {
        (int first, int frames) = _shots[Math.Clamp(shot.Tech.WeaponEffect, 0, _shots.Length - 1)];
        // Animated shots loop on the draw count. For example, (27000, 8) after 11 draws gives
        // 27003.
        return first >= 27000 && first < 30000
            ? first + draws % frames
            : first + HeadingFrame(shot.Facing, true);
    }

    public static int ShotSound(Shot shot) => _shotSounds[Math.Clamp(shot.Tech.WeaponEffect, 0, _shotSounds.Length - 1)];

    /// <summary>
    /// Kinds outside the listed ranges give 0.
    /// </summary>
    public static int EffectSound(Effect effect) => effect.Kind switch
    {
        <= 8 or (>= 135 and <= 138) or 143 => 28600,
        9 => 28400,
        10 => 28200,
        >= 131 and <= 134 => 30000,
        >= 139 and <= 142 => 30200,
        _ => 0
    };

    public static int Effect(Effect effect) => effect.Kind switch
    {
        <= 8 => _explosions[Math.Max(effect.Kind, 0)] + effect.Age,
        9 or 10 => 21600 + effect.Age,
        >= 11 and <= 130 => 40000 + (effect.Kind - 11) / 8 / 3 * 1000 + (effect.Kind - 11) / 8 % 3 * 100 + (effect.Kind - 11) % 8 * 10 + effect.Age,
        >= 131 and <= 142 => _blockEffects[effect.Kind - 131] + effect.Age,
        144 => 21600 + effect.Age,
        _ => 21650 + effect.Age
    };

    /// <summary>
    /// An index outside the player list gives 200, which falls to 115. Treaty level 0 gives 18, and
    /// levels 1 to 4 give 96.
    /// </summary>
    public static byte Relation(IReadOnlyList<Player> players, int local, int owner) => owner == local ? (byte)25 :
        (local < players.Count && owner >= 0 && owner < players.Count ? players[local].Treaties[owner].Level() : 200) switch
        {
            >= 1 and <= 4 => (byte)96,
            0 => (byte)18,
            _ => (byte)115
        };
}
