using System.Globalization;
using PellaDex.Audio;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Commands;
using PellaDex.Sim.Combat;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Players;
using FleetOrder = PellaDex.Sim.Players.Order;

namespace PellaDex.Ui.Widgets;

/// <summary>
/// The interstellar view and the star system view of the game, in one widget, because they
/// share the pointer state and everything about how orders are given: the cursor shape depends
/// on what is hovered and on the order mode, and the same gesture sometimes produces an order and
/// sometimes a selection.
/// </summary>
public sealed class MapPane : Pane
{
  /// <summary>Messages this pane posts upwards.</summary>
  public const int StarMadeCurrent = 1003, OrderHandled = 1014;

  /// <summary>What a double click hit, posted when the button is released.</summary>
  public const int DoubleFleet = 2, DoublePlanet = 3, DoubleWormhole = 4, DoubleStar = 5, DoubleMarker = 1;

  const int FrameTime = 40, NameDelay = 400, CombatFrameTime = 100, StarHitRange = 40;

  /// <summary>
  /// -1 until the first Tick. The elapsed time given to the system view is counted from then.
  /// </summary>
  long now, shownSince = -1;

  int hovered = -1;
  object? hoverObject;
  (int X, int Y) pointer;
  long hoverSince;
  bool showName;
  int pendingDouble;
  /// <summary>
  /// -1 means no order flash is running.
  /// </summary>
  long flashStart = -1;

  public MapPane(Data.Views.ViewNode node, int left, int top, Data.Views.ByteOptionDetails details) : base(node, left, top) =>
    ViewMode = details.Value;

  /// <summary>0 shows the galaxy; any other value shows the current star system.</summary>
  public int ViewMode { get; set; }
  /// <summary>Whether the high-resolution artwork is used.</summary>
  public bool BigLook { get; set; }
  /// <summary>Whether the galaxy's pictures and lines use their alternative colours.</summary>
  public bool AltColors { get; set; }
  /// <summary>Whether the system's sky is painted from its star's name rather than taken from the artwork.</summary>
  public bool MadeSky { get; set; }

  int orderMode;
  /// <summary>
  /// What a click on a destination orders: moving (0), routing (1), attacking (2) or scouting (3).
  /// The same value drives the cursor shape while the mouse moves.
  /// </summary>
  public int OrderMode
  {
    get => orderMode;
    // The cursor changes at once, without waiting for the mouse to move.
    set { orderMode = value; ShowCursor(); }
  }

  public GameSession? Session { get; set; }
  SystemView? _system;
  internal SystemView System => _system ??= new(this, Assets);

  /// <summary>
  /// The painted sky of the system on show, kept until the star, the size or the palette changes.
  /// </summary>
  (uint Seed, int Width, int Height, object Palette, byte[] Pixels)? _sky;

  /// <summary>Letterbox bars of the scenario's inset content, in this pane's pixels.</summary>
  public int ContentInset { get; set; }
  public int ContentInsetY { get; set; }

  /// <summary>
  /// Keeps the original content's shape when the pane is resized, letterboxing what is left over.
  /// </summary>
  public void KeepShape()
  {
    // Without an original size the insets are left unchanged. Example: original 640x480 in an
    // 800x480 pane gives scale 1, ContentInset 80 and ContentInsetY 0.
    if (Original is not var (_, _, width, height)) return;
    var scale = Math.Min((double)Width / width, (double)Height / height);
    ContentInset = (Width - (int)(width * scale)) / 2;
    ContentInsetY = (Height - (int)(height * scale)) / 2;
  }

  /// <summary>The region the map is actually drawn into: the pane minus its letterbox bars.</summary>
  internal int ContentLeft => Left + ContentInset;
  /// <summary>
  /// At least 1, so the divisions in StarAt never divide by zero when the bars take up the whole
  /// pane.
  /// </summary>
  internal int ContentWidth => Math.Max(1, Width - 2 * ContentInset);
  internal int ContentTop => Top + ContentInsetY;
  internal int ContentHeight => Math.Max(1, Height - 2 * ContentInsetY);

  /// <summary>
  /// Galactic coordinates, on a 450-unit square, to this pane's pixels.
  /// </summary>
  public (int X, int Y) ToPane(int gx, int gy) =>
    (ContentLeft + ContentWidth * gx / 450,
     ContentTop + ContentHeight * gy / 450);

  /// <summary>The same, for a system's own coordinates.</summary>
  public (int X, int Y) ToSystemPane(int px, int py) => System.ToPane(px, py);

  /// <summary>
  /// The colour of something the owner holds, to the viewing player: the viewer's own, or by the
  /// treaty level between the two.
  /// </summary>
  public static byte RelationColor(Player viewer, Player owner)
  {
    var level = owner == viewer ? 6 : viewer.Treaties[owner.Index].Level();
    // Below 1 gives 18, 1 to 3 give 16, exactly 200 gives 255, and anything else gives 22,
    // including 6 for the viewer's own.
    return (byte)(level < 1 ? 18 : level <= 3 ? 16 : level == 200 ? 255 : 22);
  }

  /// <summary>Advances the clock, and shows the hovered name once it has been hovered long enough.</summary>
  protected internal override void Tick(long now)
  {
    this.now = now;
    if (shownSince < 0) shownSince = now;
    // The name appears only after NameDelay without a change of hover, because every change resets
    // hoverSince.
    if ((hovered >= 0 || hoverObject is not null) && !showName && now - hoverSince >= NameDelay) showName = true;
  }

  protected internal override void MouseWithin(int x, int y)
  {
    if (Session is not { } session) return;
    if (ViewMode == 0)
    {
      var hit = StarAt(x, y);
      // Reset only on a change, so moving within the same star keeps the delay running.
      if (hit != hovered) { hovered = hit; hoverSince = now; showName = false; }
    }
    else
    {
      // The pointer is only recorded in the system view, where the odds text is drawn beside it.
      pointer = (x, y);
      var (sx, sy) = System.FromPane(x, y);
      var hit = System.HitTest(session.Current, sx, sy);
      if (hit != hoverObject) { hoverObject = hit; hoverSince = now; showName = false; }
    }
    ShowCursor();
  }

  /// <summary>
  /// Sets the cursor's shape from the hover and the order mode, every time either changes: in
  /// attack and scout mode it shows whether the hovered object is a fit target.
  /// </summary>
  void ShowCursor()
  {
    var cursor = Assets.Cursor;
    var local = Session?.Local;
    switch (OrderMode)
    {
      case 0:
        // Move mode leaves set 90 showing; any other set goes back to its home shape.
        if (cursor.Set != 90) cursor.Show(cursor.Home);
        break;
      case 1:
        cursor.Show(110);
        break;
      case 2:
        var attacks = hoverObject is Fleet f ? f.Owner != local :
          hoverObject is Planet { Colony: { } colony } && colony.Owner != local;
        cursor.Show(attacks ? 130 : 310);
        break;
      case 3:
        // Fits the same planets the scout order in SystemOrder accepts: uncolonised and not class
        // 5.
        cursor.Show(hoverObject is Planet scout && scout.Colony is null && scout.Class != PlanetClass.Gas
          ? 230 : 290);
        break;
    }
  }

  /// <summary>The odds of the attack the pointer would order, drawn beside the pointer.</summary>
  void DrawAttackOdds(Framebuffer target, GameSession session)
  {
    if (OrderMode != 2 || session.Selection is not Fleet from ||
      from.Owner != session.Local || session.Game.RateAttack is not { } rate) return;
    ISpaceObject? attacked = hoverObject switch
    {
      Fleet f when f.Owner != from.Owner => f,
      Planet { Colony: { } colony } planet when colony.Owner != from.Owner => planet,
      _ => null,
    };
    // No odds are drawn when the rating yields none.
    if (attacked is null || rate(session.Game, from, attacked) is not { } odds) return;
    // Example: odds 0.666 show as "67%". The colour below uses the unclamped odds.
    var text = string.Format(CultureInfo.InvariantCulture, "{0}%", Math.Round(Math.Clamp(odds, 0, 1) * 100));
    var color = odds >= 0.66 ? 22 : odds >= 0.33 ? 16 : 18;
    Assets.Fonts.ForIndex(1).Draw(target, text, pointer.X + 18, pointer.Y + 6, 0, 0, (byte)color);
  }

  protected internal override void MouseLeft() { hovered = -1; hoverObject = null; showName = false; }

  protected internal override void MouseDown(int x, int y, int clicks)
  {
    // An order takes priority, so with an own fleet selected a click that gives an order never
    // selects anything.
    if (Session is not { } session || Order(session, x, y)) return;
    if (clicks >= 2) DoubleClick(session, x, y);
    else SingleClick(session, x, y);
  }

  /// <summary>A double click posts what it hit on the way up, on release rather than press.</summary>
  protected internal override void MouseUp(int x, int y)
  {
    // Posted once per release: Id is the message and the hit kind its argument. Clearing the kind
    // stops a later plain release from posting it again.
    if (pendingDouble != 0)
    {
      Post(Id, pendingDouble);
      pendingDouble = 0;
    }
  }

  void SingleClick(GameSession session, int x, int y)
  {
    if (ViewMode == 0)
    {
      var hit = StarAt(x, y);
      if (hit >= 0) { session.SetCurrentStar(hit); Post(StarMadeCurrent, hit); }
      return;
    }
    var sight = session.Current.Sight[session.Local.Index];
    if (sight == 0) return;
    // A single click never selects a wormhole; only a double click follows one.
    if (Pickable(SystemHit(session, x, y), sight) is { } picked and not Wormhole) session.Select(picked);
  }

  void DoubleClick(GameSession session, int x, int y)
  {
    if (ViewMode == 0)
    {
      var hit = StarAt(x, y);
      if (hit >= 0) { session.SetCurrentStar(hit); Post(StarMadeCurrent, hit); pendingDouble = DoubleStar; }
      return;
    }
    var sight = session.Current.Sight[session.Local.Index];
    var (sx, sy) = System.FromPane(x, y);
    // A marker is checked before objects, so a marker lying over an object wins the double click.
    if (sight != 0 && System.MarkerAt(session, sx, sy) is not null)
    { pendingDouble = DoubleMarker; return; }
    switch (sight == 0 ? null : Pickable(SystemHit(session, x, y), sight))
    {
      case Fleet fleet: session.Select(fleet); pendingDouble = DoubleFleet; break;
      case Planet planet: session.Select(planet); pendingDouble = DoublePlanet; break;
      // A wormhole without a partner matches no case, and the double click does nothing.
      case Wormhole { Partner: { } partner }: session.SetCurrentStar(partner.Star); Post(StarMadeCurrent, partner.Star); pendingDouble = DoubleWormhole; break;
      case Star star: session.Select(star); pendingDouble = DoubleStar; break;
    }
  }

  /// <summary>What a click may pick: a fleet only at full sight, and no planet of class 5.</summary>
  static object? Pickable(object? hit, int sight) => hit switch
  {
    Fleet => sight == 2 ? hit : null,
    Planet { Class: 5 } => null,
    _ => hit,
  };

  object? SystemHit(GameSession session, int x, int y)
  {
    var (sx, sy) = System.FromPane(x, y);
    return System.HitTest(session.Current, sx, sy);
  }

  /// <summary>
  /// Gives an order to the selected fleet from a click here, and says whether the click was taken
  /// as an order; the sound says whether the order was accepted.
  /// </summary>
  bool Order(GameSession session, int x, int y)
  {
    if (session.Selection is not Fleet from || from.Owner != session.Local) return false;
    // In move mode only the right button gives an order; in the other modes any click does.
    if (Window?.RightButton != true && OrderMode == 0) return false;
    _ = session.Game;
    if (ViewMode == 0)
    {
      // In the galaxy a click on a star routes there, except in attack and scout mode.
      var star = StarAt(x, y);
      var ours = star >= 0 && OrderMode is not (2 or 3);
      var routed = ours && Route(session, from, star, FleetOrderKind.Move);
      if (routed && session.LeftOutFleet == from) session.LeftOut.Clear();
      Answer(routed);
    }
    else if (from.Star == session.CurrentStar) Flash(SystemOrder(session, from, x, y, replace: true));
    else
    {
      // One route to the system, then the order within it.
      var given = Route(session, from, session.CurrentStar, Kind()) && SystemOrder(session, from, x, y, replace: false);
      // The left-out list is kept unless both the route and the order inside the system were
      // given. The && also means no system order is tried when the route is refused.
      if (session.LeftOutFleet == from && given) session.LeftOut.Clear();
      Flash(given);
    }
    // The click counts as taken even when the order was refused, so a refused order never falls
    // through to a selection.
    Post(OrderHandled, 0);
    return true;
  }

  /// <summary>
  /// Plays one of the accepted or one of the refused sounds, at random.
  /// </summary>
  void Answer(bool accepted)
  {
    var sounds = accepted ? SoundIds.MapAccepted : SoundIds.MapRefused;
    // Both sound lists must be non-empty: Next(0) returns 0 and indexing an empty array throws.
    PlaySound(sounds[Random.Shared.Next(sounds.Length)]);
  }

  /// <summary>An accepted order also starts the fleet's order flash, in addition to the sound; refusals do not.</summary>
  void Flash(bool accepted)
  {
    Answer(accepted);
    // A refusal cancels any flash still running.
    flashStart = accepted ? now : -1;
  }

  FleetOrderKind Kind() => OrderMode switch
  {
    3 => FleetOrderKind.Colonize,
    2 => FleetOrderKind.Attack,
    _ => FleetOrderKind.Move,
  };

  /// <summary>The galaxy view's command: a route to the star, with the fleets left out of the selected one.</summary>
  static bool Route(GameSession session, Fleet fleet, int star, FleetOrderKind kind)
  {
    // An unreachable star sends nothing and reports refusal.
    if (!session.Game.CanReach(fleet, star)) return false;
    // The left-out fleets only apply to the fleet they were recorded for. ToArray copies them, so
    // clearing the list afterwards does not change the command already sent.
    var leftOut = session.LeftOutFleet == fleet ? session.LeftOut.ToArray() : [];
    session.Send(new FleetRouteCommand(session.Local.Index, fleet.ObjectId, star, kind, true, leftOut));
    return true;
  }

  /// <summary>The system view's command: at the object under the pointer, or at the point, as the order mode allows.</summary>
  bool SystemOrder(GameSession session, Fleet fleet, int x, int y, bool replace)
  {
    var game = session.Game;
    void Give(FleetOrderKind kind, FleetOrder order)
    {
      session.SplitOff(fleet);
      var (targetX, targetY) = order.Position;
      var target = game.ObjectIdOf(order.Target);
      session.Send(new FleetOrderCommand(session.Local.Index, fleet.ObjectId, kind, target, targetX, targetY, replace));
    }
    var (sx, sy) = System.FromPane(x, y);
    switch (System.HitTest(session.Current, sx, sy))
    {
      case Fleet other when other == fleet:
        return false;
      case Fleet other when OrderMode == 2 && other.Owner != fleet.Owner:
        Give(FleetOrderKind.Attack, FleetOrder.To(other));
        return true;
      case Fleet other when OrderMode is 2 or 3:
        return false;
      case Fleet other:
        Give(FleetOrderKind.Move, FleetOrder.To(other));
        return true;
      case Planet planet when OrderMode == 3:
        if (planet.Colony is not null || planet.Class == PlanetClass.Gas) return false;
        Give(FleetOrderKind.Colonize, FleetOrder.To(planet));
        return true;
      case Planet planet when OrderMode == 2:
        // An unowned planet cannot be attacked.
        if (planet.Owner is not { } owner || owner == fleet.Owner) return false;
        Give(FleetOrderKind.Attack, FleetOrder.To(planet));
        return true;
      case Planet planet:
        Give(FleetOrderKind.Move, FleetOrder.To(planet));
        return true;
      case Wormhole entry when OrderMode is 0 or 1:
        // A wormhole is refused when it has no exit or the exit's star is out of reach.
        if (entry.Partner is not { } exit || !game.CanReach(fleet, exit.Star)) return false;
        Give(FleetOrderKind.Move, FleetOrder.To(entry));
        return true;
      case Star star when OrderMode is 0 or 1:
        Give(FleetOrderKind.Move, FleetOrder.To(star.Center));
        return true;
      case null when OrderMode is 0 or 1:
        Give(FleetOrderKind.Move, FleetOrder.ToPoint(sx, sy));
        return true;
    }
    return false;
  }

  int StarAt(int x, int y)
  {
    if (Session is not { } session) return -1;
    // The inverse of ToPane. Example: ContentWidth 900 with x 450 pixels past ContentLeft gives gx
    // 225. Pixels left of the content give negative values.
    var gx = (x - ContentLeft) * 450 / ContentWidth;
    var gy = (y - ContentTop) * 450 / ContentHeight;
    var best = -1;
    var range = StarHitRange;
    foreach (var star in session.Game.Universe.Stars)
    {
      var distance = (int)Math.Sqrt((star.X - gx) * (star.X - gx) + (star.Y - gy) * (star.Y - gy));
      // Only a star strictly nearer than the best so far replaces it, so on a tie the earlier star
      // in the list wins. A star must lie under 40 units away to be hit at all.
      if (distance < range) { range = distance; best = star.Index; }
    }
    return best;
  }

  void DrawMadeSky(Framebuffer target, string star, Data.Art.Palette palette)
  {
    var seed = SystemSky.Seed(star);
    // The sky is painted at the target's own pixel scale.
    var surfaceWidth = Width * target.Scale;
    var surfaceHeight = Height * target.Scale;
    // The palette is compared by reference, so a new palette object repaints the sky even if its
    // colours are equal.
    if (_sky is not { } cached || cached.Seed != seed || cached.Width != surfaceWidth || cached.Height != surfaceHeight ||
      cached.Palette != palette)
      _sky = (seed, surfaceWidth, surfaceHeight, palette, SystemSky.Paint(seed, surfaceWidth, surfaceHeight, palette));
    // Drawn at the pane's own origin rather than the content origin, so the sky also covers the
    // letterbox bars.
    target.DrawNative(_sky.Value.Pixels, surfaceWidth, surfaceHeight, Left, Top);
  }

  protected override void Draw(Framebuffer target)
  {
    if (Session is not { } session) return;
    if (BigLook && MadeSky && target.Palette is { } palette && session.CurrentStar >= 0 && session.CurrentStar < session.Game.Universe.Stars.Count)
      DrawMadeSky(target, session.Game.Universe.Stars[session.CurrentStar].Name, palette);
    else if (BigLook)
    {
      // The backdrop is one of pictures 1 to 7 picked by star index. Example: star 9 gives 9 % 7 +
      // 1 = 3.
      var background = Assets.Pictures(ImageSet.Universe).Get(session.CurrentStar % 7 + 1);
      // A pane larger than the original layout is tiled with the backdrop.
      if (background is not null && Original is var (_, _, width, height) && (Width > width || Height > height) && background.Width > 0 && background.Height > 0)
      {
        // Tiles start at the pane's top-left, and the last argument alternates column by column,
        // unset in the first column.
        for (var y = Top; y < Top + Height; y += background.Height)
          for (int x = Left, column = 0; x < Left + Width; x += background.Width, column++)
            target.DrawRegion(background, 0, 0, background.Width, background.Height, x, y, background.Width, background.Height, null, column % 2 == 1);
      }
      else if (background is not null) target.Draw(background, Left, Top);
    }
    // Cycles 0 to 9, one step per FrameTime, so the whole cycle takes 400 clock units.
    var frame = (int)((now / FrameTime) % 10);
    if (ViewMode == 0) DrawGalaxy(target, session, frame);
    else
    {
      // System text is drawn shadowed while any outline is set.
      var text = Assets.Fonts.Settings;
      var previous = text.Outline;
      if (previous != TextOutline.None) text.Outline = TextOutline.Shadow;
      System.Draw(target, session, now, now - shownSince);
      System.DrawMarker(target, session, frame);
      if (showName && hoverObject is not null && !BigLook) DrawSystemName(target, session, hoverObject);
      DrawAttackOdds(target, session);
      text.Outline = previous;
      if (flashStart >= 0 && session.Selection is Fleet flashed)
      {
        var step = (int)((now - flashStart) / FrameTime);
        System.DrawOrderFlash(target, session, flashed, step);
        // Steps 0 to 15 are each drawn before the flash stops. The flash only advances while a
        // fleet is selected.
        if (step >= 15) flashStart = -1;
      }
    }
    // Drawn last, so the corner lies over everything, aligned to the bottom-right.
    if (BigLook && Assets.Pictures(ImageSet.Main).Get(13011) is { } corner)
      target.Draw(corner, Left + Width - corner.Width, Top + Height - corner.Height);
  }

  void DrawGalaxy(Framebuffer target, GameSession session, int frame)
  {
    var stars = session.Game.Universe.Stars;
    var local = session.Local;
    var current = session.Current;
    // Example: low-resolution, alternative colours, frame 3 gives 1050 + 50 + 3 = 1103.
    var circle = Assets.Pictures(ImageSet.Infra).Get((BigLook ? 1000 : 1050) + (AltColors ? 50 : 0) + frame);
    var (centreX, centreY) = ToPane(current.X, current.Y);
    DrawCentered(target, circle, centreX, centreY);
    foreach (var star in stars)
      if (star != current && star.Sight[local.Index] != 0) DrawLinks(target, star, stars, AltColors ? (byte)29 : (byte)23);
    if (current.Sight[local.Index] != 0) DrawLinks(target, current, stars, AltColors ? (byte)82 : (byte)22);
    var universe = Assets.Pictures(ImageSet.Universe);
    // With alternative colours every universe picture id is offset by 100.
    var combat = AltColors ? CombatFrameTime : 0;
    var fighting = session.Game.Battles.Select(b => b.Star).ToHashSet();
    foreach (var star in stars)
    {
      var (x, y) = ToPane(star.X, star.Y);
      if (fighting.Contains(star.Index))
      {
        // A star with a battle shows only the five-frame battle animation, with no star picture or
        // fleet icons.
        DrawCentered(target, universe.Get(20001 + combat + (int)((now / CombatFrameTime) % 5)), x, y);
        continue;
      }
      DrawCentered(target, universe.Get(StarPicture(star, local) + combat), x, y);
      if (star.Sight[local.Index] == 2)
        foreach (var icon in FleetIcons(star, local)) DrawCentered(target, universe.Get(icon + combat), x, y);
    }
    DrawRoute(target, session);
    if (showName && hovered >= 0) DrawStarName(target, stars[hovered], local);
  }

  void DrawRoute(Framebuffer target, GameSession session)
  {
    // A route is previewed only for an own fleet, towards a hovered star it is not already at.
    if (hovered < 0 || session.Selection is not Fleet fleet || fleet.Owner != session.Local || fleet.Star == hovered) return;
    var stars = session.Game.Universe.Stars;
    foreach (var (a, b, full) in session.Game.RouteHops(fleet, hovered, session.Local))
    {
      var (ax, ay) = ToPane(stars[a].X, stars[a].Y);
      var (bx, by) = ToPane(stars[b].X, stars[b].Y);
      var color = full ? AltColors ? (byte)178 : (byte)16 : AltColors ? (byte)223 : (byte)18;
      target.DrawLine(ax, ay, bx, by, color);
    }
  }

  void DrawLinks(Framebuffer target, Star star, IReadOnlyList<Star> stars, byte color)
  {
    var (ax, ay) = ToPane(star.X, star.Y);
    foreach (var wormhole in star.Wormholes)
      if (wormhole.Partner is { } partner)
      {
        var other = stars[partner.Star];
        var (bx, by) = ToPane(other.X, other.Y);
        target.DrawLine(ax, ay, bx, by, color);
      }
  }

  static int StarPicture(Star star, Player local)
  {
    switch (star.Sight[local.Index])
    {
      case 0: return 20000;
      case 1: return 20009;
    }
    var relation = 0;
    foreach (var owner in star.Planets.Select(p => p.Owner).OfType<Player>().Where(o => o != local))
      relation = Math.Max(relation, Relation(local, owner));
    var owned = star.Planets.Any(p => p.Owner == local) ? 20020 : 20010;
    return owned + relation;
  }

  static int Relation(Player local, Player other)
  {
    var level = local.Treaties[other.Index].Level();
    // Levels 4 to 6 give 1, any other level of 1 or more (200 included) gives 2, and below 1 gives
    // 3.
    return level is >= 4 and <= 6 ? 1 : level >= 1 ? 2 : 3;
  }

  static IEnumerable<int> FleetIcons(Star star, Player local)
  {
    if (star.Fleets.Any(f => f.Owner == local)) yield return 20030;
    var others = star.Fleets.Where(f => f.Owner != local).Select(f => Relation(local, f.Owner)).ToHashSet();
    // One icon per relation, each at most once, in the fixed order 1, 2, 3 after the own-fleet
    // icon. All are centred on the star.
    foreach (var relation in new[] { 1, 2, 3 })
      if (others.Contains(relation)) yield return 20030 + relation;
  }

  void DrawStarName(Framebuffer target, Star star, Player local)
  {
    var color = star.Sight[local.Index] == 0 ? AltColors ? (byte)179 : (byte)16 : AltColors ? (byte)82 : (byte)22;
    var (x, y) = ToPane(star.X, star.Y);
    DrawName(target, star.Name, x, y, color, BigLook ? 4 : 1);
  }

  /// <summary>The name of what is hovered, coloured by whose it is and by whether it has been seen.</summary>
  void DrawSystemName(Framebuffer target, GameSession session, object hovered)
  {
    var local = session.Local;
    var stars = session.Game.Universe.Stars;
    var (name, gx, gy, color) = hovered switch
    {
      Planet planet => (planet.Name, planet.X, planet.Y,
        planet.Colony is null ? (byte)25 : planet.Owner == local ? (byte)22 : (byte)18),
      Fleet fleet => (fleet.Name, fleet.X, fleet.Y,
        fleet.Owner == local ? (byte)22 : (byte)18),
      Wormhole { Partner: { } partner } wormhole => (wormhole.Name, wormhole.X, wormhole.Y,
        stars[partner.Star].Sight[local.Index] == 0 ? (byte)25 : (byte)22),
      Star star => (star.Name, 220, 220, star.Sight[local.Index] == 0 ? (byte)25 : (byte)22),
      _ => ("", 0, 0, (byte)0),
    };
    var (x, y) = System.ToPane(gx, gy);
    DrawName(target, name, x, y, color, 1);
  }

  /// <summary>
  /// Draws a name just right of a point, kept inside the pane's right and top edges.
  /// </summary>
  void DrawName(Framebuffer target, string name, int x, int y, byte color, int fontIndex)
  {
    var font = Assets.Fonts.ForIndex(fontIndex);
    x += 2;
    var width = font.Measure(name);
    if (x + width > Left + Width) x = Left + Width - width - 2;
    // The name is kept at least one line height below the pane's top.
    if (y < Top + font.LineHeight) y = Top + font.LineHeight;
    font.Draw(target, name, x, y, 0, 0, color);
  }

  internal static void DrawCentered(Framebuffer target, Sprite? sprite, int x, int y)
  {
    // Integer halves: an odd-sized sprite sits one pixel further left or up than the true centre.
    if (sprite is not null) target.Draw(sprite, x - sprite.Width / 2, y - sprite.Height / 2);
  }
}
