using System;
using System.Collections.Generic;
using System.Linq;
using PellaDex.Audio;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using PellaDex.Ui.Widgets;
 
namespace PellaDex.Ui.Battle;
 
/// <summary>
/// The tactical combat view: the scrolling battle field, its drawing, and the orders given on it.
///
/// The field is 3600 by 2065. The pane shows a part of it, and the arrow keys scroll the view
/// until it rests on an edge. The depth of the field is squashed on screen by <see cref="Down"/>,
/// and a screen point is turned back into a field point by <see cref="Up"/>.
///
/// Drawing order: the planet blocks, the ship effects, the mines, the shots, the selection band,
/// the orbitals and fighters, the ships, the orbital effects, and at full height the frame.
/// </summary>
public sealed class BattleFieldPane : Pane
{
    /// <summary>Posted by the pane as the selection changes; the number of ships now selected.</summary>
    public const int SelectionMessage = 1021;
 
    /// <summary>Posted by the pane as the order mode changes; the mode now set.</summary>
    public const int ModeMessage = 1022;
 
    /// <summary>The height the pane has while a battle goes on.</summary>
    public const int FullHeight = 423;
 
    /// <summary>The height left over for the pane.</summary>
    public const int BarHeight = 335;
 
    /// <summary>The measure of the field — 3600 across and 2065 high; the visible window is a part of it.</summary>
    public const int FieldWidth = 3600;
 
    /// <summary>The measure of the field — 3600 across and 2065 high; the visible window is a part of it.</summary>
    public const int FieldHeight = 2065;
 
    /// <summary>The most ships one selection can hold.</summary>
    public const int SelectionLimit = 150;
 
    /// <summary>The squash from field depth to screen rows.</summary>
    private const double Down = 0.573576436351046;
 
    /// <summary>The stretch from screen rows back to field depth.</summary>
    private const double Up = 1.743446795;
 
    /// <summary>One animation step is this many milliseconds.</summary>
    private const int AnimationMs = 83;
 
    /// <summary>The field column of the planet's corner.</summary>
    private const int PlanetX = 3230;
 
    /// <summary>The row of the planet's corner.</summary>
    private const int PlanetY = 1772;
 
    /// <summary>The row the planet backdrop is drawn at.</summary>
    private const int BackdropY = 1765;

    private readonly System.Collections.Generic.Dictionary<BattleObject, (long Start, int Frame)> _animations = [];
    private readonly System.Collections.Generic.Dictionary<Shot, int> _shotDraws = [];
    private readonly System.Collections.Generic.HashSet<Shot> _heard = [];
    
    private (int X, int Y)[] _spread;
    private int _height = BarHeight;
    private long _now;
    private (int X, int Y) _anchor, _corner;
    private bool _dragging;
 
    /// <summary>The ships chosen and by which the next order goes.</summary>
    public List<BattleShip> Selection { get; } = [];
 
    /// <summary>How far one arrow key moves the view.</summary>
    public int KeyStep { get; set; } = 15;

    public BattleFieldPane(ViewNode node, int left, int top) : base(node, left, top)
    {
    }
 
    public GameSession Session { get; set; }

    /// <summary>The battle shown, or null between battles.</summary>
    public PellaDex.Sim.Combat.Battle Battle { get; private set; }

    /// <summary>Receives the orders given on the field.</summary>
    public Action<BattleOrder> Send { get; set; }
 
    /// <summary>The left end of the visible part, in field columns.</summary>
    public int ScrollX { get; private set; }
 
    /// <summary>The top of the visible part, in screen rows.</summary>
    public int ScrollY { get; private set; }
 
    /// <summary>The object last clicked; cleared when it dies.</summary>
    public BattleObject Tracked { get; private set; }
 
    /// <summary>The order mode waiting for a click; 0 when none.</summary>
    public int Mode { get; private set; }
 
    public override int Height
    {
        get { return _height; }
    }

    private int LocalIndex
    {
        // The local side is taken as 0 when no session is set.
        get { return Session?.Local.Index ?? 0; }
    }
 
    private System.Collections.Generic.IReadOnlyList<Player> Players
    {
        get { return Session?.Game.Players ?? []; }
    }

    public void Attach(PellaDex.Sim.Combat.Battle battle)
    {
        Battle = battle;
        Tracked = null;
        
        Selection.Clear();
        Mode = 0;

        _animations.Clear();
        _shotDraws.Clear();
    }
 
    /// <summary>Sets the height of the pane.</summary>
    public void SetHeight(int height)
    {
        _height = height;
    }
 
    #region "View Port"
 
    public (int X, int Y) ToScreen(int x, int y)
    {
        // Only the depth is squashed. ScrollY counts screen rows, so it is taken off after the
        // squash. Example: field point (2000, 1000), with ScrollX 1800, ScrollY 300 and the pane
        // at (0, 0), lands at (200, 274), since 1000 × 0.5736 rounds to 574.
        return (x - ScrollX + Left, (int)(y * Down + 0.5) - ScrollY + Top);
    }  
 
    private (int X, int Y) ToField(int x, int y)
    {
        // Up is the reciprocal of Down, so this undoes ToScreen. ScrollY is added before the
        // stretch because it counts screen rows. Rounding can put the result a row off: screen row
        // 574 with no scroll comes back as field row 1001.
        return (x - Left + ScrollX, (int)((y - Top + ScrollY) * Up + 0.5));
    }
 
    /// <summary>Moves the view to this across line and this down distance in the field, kept inside the edges.</summary>
    public void ScrollTo(int x, int y)
    {
        // Math.Clamp throws when its upper bound is below 0 here. So Width must not exceed
        // FieldWidth, nor the height FieldHeight.
        ScrollX = Math.Clamp(x, 0, FieldWidth - Width);
        ScrollY = Math.Clamp(y, 0, FieldHeight - _height);
    }
 
    /// <summary>Centres the view on a field point.</summary>
    public void CenterOn(int x, int y)
    {
        // Only y is squashed, since ScrollY counts screen rows.
        ScrollTo(x - (Width >> 1), (int)(y * Down + 0.5) - (_height >> 1));
    }
 
    /// <summary>
    /// Centres the view on the player's own side: his first ship, else his first orbital,
    /// else his planet, else a point in the middle of the field.
    /// </summary>
    public void CenterOnLocalSide()
    {
        PellaDex.Sim.Combat.Battle battle = Battle;
        if (battle == null)
            return;

        int side = LocalIndex;

        BattleShip ship = battle.Ships[side].FirstOrDefault();

        if (ship != null)
        {
            CenterOn(ship.X, ship.Y);
            return;
        }

        Orbital orbital = battle.Orbitals[side].FirstOrDefault();

        if (orbital != null)
        {
            CenterOn(orbital.X, orbital.Y);
            return;
        }

        if (battle.Planet?.Colony?.Owner.Index == side)
        {
            // Both arguments overshoot. The clamp in ScrollTo pins the view to the right and
            // bottom edges, where the planet is drawn.
            CenterOn(FieldWidth, FieldWidth);
            return;
        }

        CenterOn(1500, 1500);
    }
 
    #endregion
 
    #region "Physical Time Animation Stepping"
 
    protected internal override void Tick(long now)
    {
        _now = now;

        var target = Tracked;

        if (target != null && target.Dead)
            Tracked = null;

        // Posts only when dead ships were actually removed.
        if (Selection.RemoveAll(p => p.Dead) > 0)
            Post(SelectionMessage, Selection.Count);

        // Dead shots are dropped so these sets hold only live shots.
        foreach (var shot in _shotDraws.Keys.Where(s => s.Dead).ToList())
            _shotDraws.Remove(shot);

        _heard.RemoveWhere(s => s.Dead);

        var battle = Battle;

        if (battle != null)
            foreach (var shot in battle.Shots.Concat(battle.Missiles).SelectMany(l => l))

                if (_heard.Add(shot))

                    PlaySound(BattleArt.ShotSound(shot));

    }

    #endregion

    protected override void Draw(Framebuffer target)
    {
        DrawBackground(target);

        if (Battle is not { } battle || Session is not { } session)
        {
            DrawFrame(target);
            return;
        }

        var combatPics = Assets.Pictures(ImageSet.Combat);
        
        // The planet blocks, the ship effects and the mines.

        if (battle.PlanetObject != null)
            DrawBlocks(target, battle);

        foreach (var effect in battle.ShipEffects)
            DrawEffect(target, effect);

        for (int side = 0; side < PellaDex.Sim.Combat.Battle.Players; side++)
        {
            // The count check skips the visibility query for sides with no mines. Mines the local
            // side cannot see are still drawn, tinted with colour 0.
            bool don = battle.Mines[side].Count > 0 && session.Game.MinesVisible(battle, side, LocalIndex);

            foreach (var mine in battle.Mines[side])
            {
                var picture = combatPics.Get(19050 + Animate(mine));

                if (picture == null)
                    continue;

                var (Sx, Sy) = ToScreen(mine.X, mine.Y);

                if (don)
                    target.Draw(picture, Sx - (picture.Width >> 1), Sy - (picture.Height >> 1));
                else
                    target.DrawTinted(picture, Sx - (picture.Width >> 1), Sy - (picture.Height >> 1), ((byte)0));
            }
        }

        // Then the shots and the selection band.

        foreach (var list in new[] { battle.Shots, battle.Missiles })
            foreach (var shot in list.SelectMany(l => l))
                DrawShot(target, shot);

        DrawBand(target);
 
        // Then the orbitals and the fighters of each side.

        for (int side = 0; side < PellaDex.Sim.Combat.Battle.Players; side++)
        {
            foreach (var orbital in battle.Orbitals[side])
                DrawOrbital(target, orbital);

            // First throws if the tables hold no entry of kind 23.
            int firstFighter = session.Game.Tables.OfKind(23).First().Id;

            foreach (var fighter in battle.Fighters[side].Where(f => !f.Docked))
                DrawFighter(target, fighter, firstFighter);
        }

        // Then the ships and the orbital effects.

        DrawShips(target, battle);

        foreach (var effect in battle.OrbitalEffects)
            DrawEffect(target, effect);

        DrawFrame(target);
    }

    /// <summary>Draws the frame corners at full height.</summary>
    private void DrawFrame(Framebuffer target)
    {
        // The frame corners are drawn only at full height.
        if (_height != FullHeight)
            return;

        var main = Assets.Pictures(ImageSet.Main);

        var right = main.Get(24005);

        if (right != null)
            target.Draw(right, Left + Width - right.Width, Top + FullHeight - right.Height);

        var left = main.Get(24004);

        if (left != null)
            target.Draw(left, Left, Top + FullHeight - left.Height);
    }
 
    #region "Background"
 
    private void DrawBackground(Framebuffer target)
    {
        var universe = Assets.Pictures(ImageSet.Universe).Get(1);

        if (universe != null)
        {
            // The backdrop is tiled and scrolls at half the speed of the field.
            int startX = (ScrollX + Width) / 2 % universe.Width;
           
            int startY = (ScrollY + Width) / 2 % universe.Height;

            // Drawing starts that offset above and to the left of the pane, so the first tile
            // covers its corner. Example: ScrollX 0, Width 640 and a 300-wide tile give startX 20,
            // so the first column begins at Left − 20.
            for (int y = Top - startY; y < Top + _height; y += universe.Height)
                for (int x = Left - startX; x < Left + Width; x += universe.Width)
                    target.Draw(universe, x, y);
        }
 
        var planet = Battle?.Planet;

        if (planet != null)
        {
            var sprite = Assets.Pictures(ImageSet.Combat).Get(20500 + planet.Class);

            if (sprite != null)
                // Hung at the right end of the field.

                target.Draw(sprite, (FieldWidth - sprite.Width) - ScrollX + Left, BackdropY - ScrollY + Top);
        }
    }
 
    #endregion
 
    #region Planet blocks, planets & effects

    /// <summary>Where each planet block is drawn, relative to the planet's corner.</summary>
    private static readonly (int X, int Y)[] _blockSpots =
    {
        (166, 152), (220, 91), (124, 187), (178, 144),(155, 180),
        (211, 125), (188, 135), (280, 94),(124, 226), (226, 124)
    };

    private void DrawBlocks(Framebuffer target, PellaDex.Sim.Combat.Battle b)

    {
        var pictures = Assets.Pictures(ImageSet.Combat);

        int baseSprite = b.Planet?.Class == 4 ? 20100 : 20200;

        foreach (var block in b.Blocks)
        {
            // Dead blocks use the 20300 pictures whatever the planet class. Live ones use the
            // 20100 set for class 4, else the 20200 set.
            int number = block.Dead ? 20300 + block.Index : baseSprite + block.Index;
            var sprite = pictures.Get(number);

            if (sprite == null)
                continue;

            var (deltaX, deltaY) = _blockSpots[block.Index];

            // PlanetY and the offsets are used as screen rows, with only the scroll taken off.
            // Block Index must be 0 to 9 to index _blockSpots.
            target.Draw(sprite, PlanetX + deltaX - ScrollX + Left, PlanetY + deltaY - ScrollY + Top);
        }
    }
 
    private void DrawEffect(Framebuffer target, Effect effect)
    {
        // The sound plays only when the effect's age is 1.
        if (effect.Age == 1)
            PlaySound(BattleArt.EffectSound(effect));

        DrawCentered(target, Assets.Pictures(ImageSet.Combat).Get(BattleArt.Effect(effect)), effect);
    }
 
    private void DrawCentered(Framebuffer target, Sprite sprite, BattleObject o)
    {
        if (sprite == null)
            return;

        var (x, y) = ToScreen(o.X, o.Y);
        target.Draw(sprite, x - (sprite.Width >> 1), y - (sprite.Height >> 1));
    }
 
    /// <summary>
    /// Returns an object's animation frame, moving it on by one every step and back to 0 after 31.
    /// </summary>
    private int Animate(BattleObject o)

    {
        (long Start, int Frame) state;

        // An object seen for the first time starts at frame 0. Each later call steps at most one
        // frame, once 83 ms have passed, however long the gap. Frames run 0 to 31 and then wrap.
        if (!_animations.TryGetValue(o, out state))

            state = (_now, 0);

        else if (_now - state.Start >= AnimationMs)

            state = (_now, state.Frame + 1 <= 31 ? state.Frame + 1 : 0);

        _animations[o] = state;
        return state.Frame;

    }
 
    #endregion
 
    #region Shots
 
    private void DrawShot(Framebuffer target, Shot shot)
    {
        // The frame counts draws of this shot, not time. It is 1 on the first draw and wraps from
        // 255 to 0.
        int frame = (_shotDraws.GetValueOrDefault(shot) + 1) & 0xFF;
        _shotDraws[shot] = frame;

        var sprite = Assets.Pictures(ImageSet.Combat).Get(BattleArt.Shot(shot, frame));

        if (sprite == null)
            return;

        var spread = Spread();
        var (cx, cy) = ToScreen(shot.X, shot.Y);
        
        for (int r = 0; r < shot.Rounds; r++)
        {
            int sx, sy;
            // Each spread group owns eleven entries. A round past the table's 88 entries is drawn
            // on the shot's centre.
            int count = r + shot.SpreadGroup * 11;
            
            (sx, sy) = count < spread.Length ? spread[count] : (0, 0);
            target.Draw(sprite, cx + sx - (sprite.Width >> 1), cy + sy - (sprite.Height >> 1));
        }
    }
 
    /// <summary>The offsets the rounds of a shot are spread by, eleven to a group, one group to each of eight directions.</summary>
    private (int X, int Y)[] Spread()
    {
        if (_spread != null)
            return _spread;

        // Built once on first use and then kept. Draw only gets here with a session set.
        var tables = Session.Game.Tables;
        
        _spread = new (int, int)[8 * 11];

        for (int ring = 0; ring < 8; ring++)

        {
            // Eight directions 22.5 degrees apart, truncated to whole degrees: 0, 22, 45, 67, 90,
            // 112, 135 and 157. The +180 below covers the opposite half.
            int direction = (int)(ring * (360.0 / 16));

            for (int k = 1; k < 11; k++)

            {
                int bearing = k % 2 == 1 ? direction : direction + 180;
                // Odd rounds go along the direction and even ones the opposite way, each pair 8
                // further out: k 1 and 2 at 8, k 9 and 10 at 40. Entry 0 of each group stays (0,
                // 0), so a shot's first round sits on its centre.
                int distance = (k + 1) / 2 * 8;

                _spread[ring * 11 + k] = ((int)(tables.Cos[bearing] * distance + 0.5), (int)(tables.Sin[bearing] * distance + 0.5));
            }
        }

        return _spread;

    }

    #endregion
 
    #region Orbitals

    private void DrawOrbital(Framebuffer target, Orbital orbital)
    {
        int sprite = BattleArt.Orbital(orbital);
        int frame = Animate(orbital);

        if (orbital.Dead || sprite == 0)
            return;

        var pictures = Assets.Pictures(ImageSet.Combat);
        var image = pictures.Get(sprite + frame);

        if (image == null)
            return;
 
        var (sx, sy) = ToScreen(orbital.X, orbital.Y);

        int cx = sx - (image.Width >> 1);
        int cy = sy - (image.Height >> 1);
        
        target.Draw(image, cx, cy);

        // Only the tracked orbital gets a ring and a health bar.
        if (!ReferenceEquals(orbital, Tracked))
            return;

        byte color = BattleArt.Relation(Players, LocalIndex, orbital.Owner);

        var ring = pictures.Get(sprite + frame + 100000);

        if (ring != null)
            target.DrawTinted(ring, cx, cy, color);

        // The 71-wide bar starts 35 left of the centre. The fill is truncated, so 50 percent gives
        // 35.
        DrawHealth(target, sx - 35, sy + (image.Height >> 1), 71, (int)(orbital.Structure.Percent * 0.01 * 71), color);
    }
 
    #endregion
 
    #region Fleets

    private void DrawFighter(Framebuffer target, Fighter fighter, int firstFighter)
    {
        int heading = BattleArt.HeadingFrame(fighter.Facing, false);
        var sprite = Assets.Pictures(ImageSet.Combat).Get(BattleArt.Fighter(fighter, firstFighter) + heading);

        if (sprite == null)
            return;
 
        var (cx, cy) = ToScreen(fighter.X, fighter.Y);

        // Craft indexes _craftOffsets, so a group can hold at most three craft.
        for (int i = 0; i < fighter.Craft; i++)
        {
            (int X, int Y) offset = _craftOffsets[i];
            target.Draw(sprite, cx + offset.X - (sprite.Width >> 1), cy + offset.Y - (sprite.Height >> 1));
        }
    }
 
    /// <summary>The places of the crafts of a fighter group about its centre.</summary>
    private static readonly (int X, int Y)[] _craftOffsets =
    {
        (-10, 0), (13, -13), (13, 13)
    };
 
    private void DrawShips(Framebuffer target, PellaDex.Sim.Combat.Battle b)
    {
        // ToDictionary throws on a repeated Id, so ship Ids must be unique across all sixteen
        // sides.
        var byID = Enumerable.Range(0, PellaDex.Sim.Combat.Battle.Players).SelectMany(p => b.Ships[p]).ToDictionary(s => s.Id);

        // Ships are drawn cell by cell, column after column, over the visible columns.

        int firstColumn = Math.Max(0, (ScrollX - 200) / 20);
        // Cells are 20 field columns wide, 180 of them over the 3600 columns. Starting 200 columns
        // left of the view draws ships centred just off the left edge.
        int lastColumn = Math.Min(179, (ScrollX + Width) / 20);

        for (int x = firstColumn; x <= lastColumn; x++)
            for (int y = 0; y < 180; y++)
            {
                int id = b.Cell(x, y);

                // A cell value of 0 is empty. Ids with no entry in the dictionary are skipped.
                if (id > 0 && byID.TryGetValue(id, out var ship))
                    DrawShip(target, ship, ship == Tracked || Selection.Contains(ship));
            }
    }

    /// <summary>The width of a ship's health bar, by hull type.</summary>
    private static readonly int[] _healthWidths = [31, 41, 31, 61, 71, 51];
 
    private void DrawShip(Framebuffer target, BattleShip ship, bool highlight)
    {
        if (ship.Dead)
            return;

        var pictures = Assets.Pictures(ImageSet.Combat);
        int color = Players[ship.Owner].FleetColor;

        var sprite = pictures.Get(BattleArt.Ship(ship, color, ship.Speed > 0));
        if (sprite == null)
            return;
 
        var (cx, cy) = ToScreen(ship.X, ship.Y);

        var x = cx - (sprite.Width >> 1);
        var y = cy - (sprite.Height >> 1);
        
        target.Draw(sprite, x, y);

        if (highlight)
        {
            // The ring is the still sprite's number plus 100000, also for a moving ship.
            var ring = pictures.Get(BattleArt.Ship(ship, color, false) + 100000);

            if (ring != null)
            {
                byte colorNum = BattleArt.Relation(Players, LocalIndex, ship.Owner);
                target.DrawTinted(ring, x, y, colorNum);
                Assets.Fonts.ForIndex(6).Draw(target, ship.Ship.Name, x, y + 10, 0, 0, ((byte)255), ((byte)0));

                // Hull types outside 0 to 5 take the width at the nearer end.
                var type = Math.Clamp(ship.Ship.Type, 0, _healthWidths.Length - 1);
 
                int width = _healthWidths[type];

                // Guards the division. A structure of 30 out of 120 gives 25 percent, which fills
                // 10 of a 41-wide bar.
                int max = ship.Ship.MaxStructure < 1 ? 0 : (ship.Ship.Structure * 100) / ship.Ship.MaxStructure;
 
                DrawHealth(target, cx - (width >> 1), y + ring.Height, width, (int)(max * 0.01 * width + 0.5), colorNum);
            }
        }
    }
 
    /// <summary>Draws a health bar: its frame, then the filled part, each clipped to its width.</summary>
    private void DrawHealth(Framebuffer target, int x, int y, int width, int fill, byte color)
    {

        var combat = Assets.Pictures(ImageSet.Combat);
        (int Left, int Top, int Width, int Height) clip = target.Clip;

        void Clipped(int picture, int w, byte c)
        {
            var sprite = combat.Get(picture);
           
            if (sprite == null)
                return;
        
            int left = Math.Max(clip.Left, x);
            int right = Math.Min(clip.Left + clip.Width, x + w);
        
            if (right > left)
            {
                target.SetClip(left, clip.Top, right - left, clip.Height);
                target.DrawTinted(sprite, x, y, c);
            }
        }

        // The fill reuses the frame's position, cut down by the clip to its width. A fill of 0
        // draws nothing.
        Clipped(20002, width, 4);
        Clipped(20003, fill, color);

        // Clipped narrows the target's clip, so the old clip must be put back.
        target.SetClip(clip.Left, clip.Top, clip.Width, clip.Height);
    }

    #endregion
 
    #region Drag selection

    private void DrawBand(Framebuffer target)
    {
        if (!_dragging)
            return;

        // Anchor and corner are field points. They are turned to screen on each draw, so the band
        // follows the scroll.
        var (x0, y0) = ToScreen(_anchor.X, _anchor.Y);
        var (x1, y1) = ToScreen(_corner.X, _corner.Y);
        
       const byte color = 28;

        int left = Math.Min(x0, x1), right = Math.Max(x0, x1);
        int top = Math.Min(y0, y1), bottom = Math.Max(y0, y1);

        if (right <= left || bottom <= top)
            return;

        // Lines run to right − 1 and bottom − 1 so the band stays inside its bounds.
        target.DrawLine(left, top, right - 1, top, color);
        target.DrawLine(left, bottom - 1, right - 1, bottom - 1, color);
        target.DrawLine(left, top, left, bottom - 1, color);
        target.DrawLine(right - 1, top, right - 1, bottom - 1, color);

    }
 
    /// <summary>The first live ship or orbital under a field point, side by side, or null.</summary>
    private BattleObject Pick((int X, int Y) at)
    {
        var battle = Battle;

        if (battle == null)
            return null;
 
        // Sides are searched 0 to 15, ships before orbitals, and the first hit wins. A hit needs a
        // distance below half the radius or size.
        for (int side = 0; side < PellaDex.Sim.Combat.Battle.Players; side++)
        {
            foreach (var ship in battle.Ships[side])
                if (!ship.Dead && Distance(ship, at) < ship.Radius >> 1)
                    return ship;

            foreach (var orbital in battle.Orbitals[side])
                if (!orbital.Dead && Distance(orbital, at) < orbital.Size >> 1)
                    return orbital;

        }
        
        return null;
    }

    private static double Distance(BattleObject o, (int X, int Y) at)
    {
        var dx = o.PosX - at.X;
        var dy = o.PosY - at.Y;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
 
    /// <summary>The side owning a ship or orbital, or -1 for anything else.</summary>
    private static int Side(BattleObject o)
    {
        // Anything else gets −1, so MouseDown treats a right click on it as on another side's
        // thing.
        return o is BattleShip ship ? ship.Owner : o is Orbital orbital ? orbital.Owner : -1;
    }
 
    #endregion
 
    protected internal override void MouseDown(int x, int y, int clicks)
    {
        if (Battle == null)
            return;       
 
        var at = ToField(x, y);
 
        // While an order mode waits, any button gives it at the clicked point.
        if (Mode != 0)
        {
            // An order mode is waiting: give it at this point.
 
            Give(at);
            Assets.Cursor.Show(50);
            return;
        }

        const int AttackMode = 4;
 
        // The left button picks. So does any button while a drag is going.
        if (Window?.RightButton is not true ||  _dragging)
        {
            // The left button picks a thing, or starts a drag on empty field.
           
           var target = Pick(at);

            Tracked = target;

            if (target == null)
            {
                _anchor = at;
                // The corner stays (0, 0) until the first move.
                _corner = (0, 0);
                _dragging = true;
            }
            else
            {
                // Clicking another side's thing tracks it and leaves the selection empty. An own
                // orbital is tracked with no ship selected, yet 1 is still posted.
                Selection.Clear();
                if (Side(target) != LocalIndex)
                {
                    Post(SelectionMessage, 0);
                    return;
                }

                if (target is BattleShip ship)
                    Selection.Add(ship);

                Post(SelectionMessage, 1);

            }

            return;
        }

        if (Selection.Count == 0)
            return;

        var thing = Pick(at);
        // A click on empty field keeps the old tracked thing.
        Tracked = thing ?? Tracked;
 
        if (thing == null)
        {
            // A right click on empty field moves the selection there.

            Mode = 1;
            Give(at);
            return;
        }
 
        if (Side(thing) != LocalIndex)
        {
            // A right click on another side's thing attacks it.

            Mode = AttackMode;
            Give(at);
            return;
        }
 
        // A right click on an own ship adds it to the selection.
 
        if (thing is BattleShip friend && Selection.Count < SelectionLimit)
            Selection.Insert(0, friend);
    }
 
    protected internal override void MouseMove(int x, int y, long now)
    {
        if (!_dragging || Battle is not { } b)
            return;
 
        var at = ToField(x, y);
 
        // A repeat move to the same point changes nothing.
        if (at == _corner)
            return;

        _corner = at;

        var (x0, y0) = _anchor;
        var (x1, y1) = at;
 
        int left = Math.Min(x0, x1);
        int right = Math.Max(x0, x1);
        int top = Math.Min(y0, y1);
        int bottom = Math.Max(y0, y1);
 
        // The selection is rebuilt on every move. It takes the live own ships whose half-radius
        // box overlaps the band.
        Selection.Clear();
 
        foreach (var ship in b.Ships[LocalIndex].Where(s => !s.Dead))

        {
            int m = ship.Radius >> 1;
            if (ship.X + m > left && ship.X - m < right && ship.Y + m > top && ship.Y - m < bottom)
                Selection.Add(ship);

        }
        
        Post(SelectionMessage, Selection.Count);

    }
 
    protected internal override void MouseUp(int x, int y)
    {
        // Ending the drag also stops the band from being drawn.
        _dragging = false;
        _anchor = _corner = (0, 0);
    }
 
    protected internal override void Key(UiKey key, bool shift, long now)
    {
        switch (key)
        {
            case UiKey.Left:
                ScrollTo(ScrollX - KeyStep, ScrollY);
                break;
            case UiKey.Right:
                ScrollTo(ScrollX + KeyStep, ScrollY);
                break;
            // Up and Down move ScrollY in screen rows. ScrollTo keeps each step inside the edges.
            case UiKey.Up:
                ScrollTo(ScrollX, ScrollY - KeyStep);
                break;
            case UiKey.Down:
                ScrollTo(ScrollX, ScrollY + KeyStep);
                break;

            case UiKey.Backspace:
                Mode = 0;
                Assets.Cursor.Show(50);
                break;
        }
    }
 
    protected internal override void Typed(char c, long now)
    {
        if (Battle is not { } b)
            return;

        // Lowercasing lets shifted letters set the same modes.
        c = char.ToLowerInvariant(c);

        // A digit selects a combat group; 0 selects all own ships.
 
        if (c is >= '0' and <= '9')
        {
            int group = c - '0';
            Selection.Clear();
 
            // Group 0 takes every own ship, dead ones too. The next Tick drops those.
            Selection.AddRange(b.Ships[LocalIndex].Where(s => group == 0 || (!s.Dead && s.Ship.CombatGroup == group)));
 
            Post(SelectionMessage, Selection.Count);
 
            return;

        }
 
         
        // A shifted digit puts the selection into a combat group.
 
        const string bracketed = "!@#$%^&*(";
        // These are the shifted digits 1 to 9 on a US layout, so index 0 means group 1.
        int column = bracketed.IndexOf(c, StringComparison.Ordinal);
 
        if (column >= 0)
        {
            // Sends each ship's ShipId, not its battle Id. Without a session nothing is sent.
            Session?.Send(new BattleGroupCommand(LocalIndex, Selection.Select(s => s.Ship.ShipId).ToArray(), column + 1));
            return;

        }

       
        // A letter sets an order mode.
        
        const int AttackMode = 4;
        
        int mode = c switch

        {
            'm' => 1,
            'f' => 2,
            't' => 3,
            'a' => AttackMode,
            'q' => 5,
            'w' => 6,
            'e' => 7,
            'r' => 8,
            'h' => 9,

            'v' => 10,
            'l' => 11,
            'u' => 12,
            'x' => 13,
            'o' => 14,
            _ => 0
        };

        // Space maps to mode 0 above, so it is handled here instead.
        if (c == ' ')
        {
            CenterOnChosen();
            return;
        }
 
        if (mode != 0)

            SetMode(mode);
    }
 
    /// <summary>Centres the view on the tracked thing, else on the middle of the selection.</summary>
    private void CenterOnChosen()
    {
        var target = Tracked;

        if (target != null)
        {
            CenterOn(target.X, target.Y);
            return;
        }

        if (Selection.Count > 0)

        {
            int left = Selection.Min(s => s.X - (s.Radius >> 1));
            int right = Selection.Max(s => s.X + (s.Radius >> 1));
            int top = Selection.Min(s => s.Y - (s.Radius >> 1));
            int bottom = Selection.Max(s => s.Y + (s.Radius >> 1));

            // Example: ships spanning columns 100 to 300 and rows 50 to 90, margins included,
            // centre the view on (200, 70).
            CenterOn((right - left) / 2 + left, (bottom - top) / 2 + top);
        }
    }

    /// <summary>Sets an order mode; the modes that need no point are given at once.</summary>
    public void SetMode(int mode)
    {

        Mode = mode;
        Post(ModeMessage, mode);
 
        if (mode == 14)
            Assets.Cursor.Show(50);

        // These modes need no point and are given at once, which resets Mode to 0. The others wait
        // for a click with cursor 110.
        if (mode is 7 or 8 or 13 or 14)
        {
            Give((0, 0));
        }
        else
            Assets.Cursor.Show(110);
 
    }
 
    /// <summary>
    /// Gives the waiting order at a field point, for the selected ships or, where the order
    /// allows it, for the tracked orbital, and sends it on.
    /// </summary>

    private void Give((int X, int Y) at)

    {
        int mode = Mode;
        // Mode is cleared first, so a call without a battle still ends the wait.
        Mode = 0;
 
        var battle = Battle;

        if (battle == null)
            return;
 
        if (mode != 14)
            PlaySound(SoundIds.BattleAccepted[Random.Shared.Next(SoundIds.BattleAccepted.Length)]);
 
        var ids = Selection.Select(s => s.Id).ToList();

        var target = Pick(at);        

        // Modes 3 and 4 need a picked target from another side. Modes 5 and 6 both become kind 5,
        // carried by the tracked orbital when no ships are selected. Modes 7 and 8 fall back to an
        // own tracked orbital as kinds 6 and 7. Mode 14 becomes kind 9, aimed at the first own
        // ship.
        BattleOrder order = mode switch
        {
            1 or 2 or 9 or 10 or 11 or 12 => Order(mode, ids, -1, -1, at),

            3 or 4 =>

                target is { } t && Side(t) != LocalIndex ? Order(mode, ids, t.Id, -1, at) : null,
            5 or 6 =>

                target != null && ids.Count > 0 ? Order(5, ids, target.Id, -1, (0, 0)) :

                target != null && Tracked is Orbital orbital ? Order(5, [], target.Id, orbital.Id, (0, 0)) :

                null,

            7 or 8 =>
                ids.Count > 0 ? Order(mode, ids, -1, -1, (0, 0)) :

                Tracked is Orbital friend && friend.Owner == LocalIndex ? Order(mode - 1, [], -1, friend.Id, (0, 0)) :
                null,
            13 => Order(13, ids, -1, -1, (0, 0)),

            14 => battle.Ships[LocalIndex].FirstOrDefault() is { } ship ? Order(9, [], ship.Id, -1, (0, 0)) : null,

            _ => null
        };
 
        if (order != null)
            Send?.Invoke(order);
        
        // With no ships selected but something tracked, 1 is reported.
        Post(SelectionMessage, Selection.Count == 0 && Tracked != null ?  1 : Selection.Count);
    }
 
    private BattleOrder Order(int kind, List<int> ids, int target, int orbital, (int X, int Y) at)
    {
        return new BattleOrder((BattleOrderKind)kind, Battle.Id, target, orbital, at.X, at.Y, ids);
    }
}
