/*
 * Draws an animated view of a colonised planet's surface: a backdrop chosen by planet class,
 * stacks of finished improvements for four resources, a construction sequence for the first
 * unfinished improvement, population animation and ambient loops. Tick advances the animation
 * counters by at most one frame every FrameTime milliseconds. Draw reads those counters and
 * restarts the work and crane animations when the improvement being built changes. Setting Planet
 * resets all animation state, and a planet without a colony, or whose star's Sight entry for the
 * local player is not 2, shows only a backdrop.
 */
using PellaDex.Data.Tables;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Galaxy;
using PellaDex.Sim.Numerics;
using Colony = PellaDex.Sim.Players.Colony;
using Improvement = PellaDex.Sim.Players.Improvement;

namespace PellaDex.Ui.Widgets;

public sealed class SurfacePane : Pane
{
    public bool Animate { get; set; } = true;

    /// <summary>
    /// Per ambient loop, the amount its cycle length grows after each run; _loopFrames gives how
    /// many frames it stays visible and _loopPopulation the population it needs.
    /// </summary>
    private static readonly int[] _increments = { 30, 23, 16, 20, 28, 21, 10, 18 };
    private static readonly int[] _loopFrames = { 60, 60, 60, 60, 60, 30, 15, 60 };
    private static readonly int[] _loopPopulation = { 0, 18, 36, 36, 54, 54, 72, 72 };
    /// <summary>
    /// Per resource, the picture offset of its stack, and below, where its stack and its
    /// construction site are drawn.
    /// </summary>
    private static readonly int[] _stackPicture = { 249, 549, 99, 399 };

    private static readonly (int Left, int Top)[] _stackAt =
    {
        (354, 61), (000, 37), (158, 39), (484, 26),
    };

    private static readonly (int Left, int Top)[] _siteAt =
    {
        (354, 311), (000, 310), (158, 310), (484, 311),
    };

    /// <summary>
    /// Per resource, the offset into the work animation pictures.
    /// </summary>
    private static readonly int[] _workOffset = { 200, 000, 600, 400 };
    private const int FrameTime = 66;
    private int _populationFrame;
    private int _workFrame;
    private bool _working;
    private bool _crane;
    private bool _craneUp;
    private int _craneFrame;
    private Planet? _planet;
    /// <summary>
    /// Each ambient loop counts frames up to its limit and is visible while the count is below its
    /// _loopFrames entry.
    /// </summary>
    private readonly int[] _counters = new int[8];
    private readonly int[] _limits = new int[8];
    /// <summary>
    /// Id of the improvement the animations belong to, -1 for none, so Draw can detect a change.
    /// </summary>
    private int _building = -1;
    private long _lastStep = long.MinValue;

    public SurfacePane(ViewNode node, int left, int top)
        : base(node, left, top)
    {
    }

    public GameSession? Session { get; set; }

    public Planet? Planet
    {
        get => _planet;
        set
        {
            _planet = value;
            Reset();
        }
    }

    private void Reset()
    {
        _populationFrame = 0;
        _working = false;
        _workFrame = 0;
        _crane = false;
        _craneFrame = 0;
        _building = -1;
        // Different start counts and limits stagger the eight loops.
        int[] start = { 90, 110, 135, 150, 170, 135, 120, 250 };
        int[] next = { 250, 120, 135, 170, 150, 135, 110, 90 };
        start.CopyTo(_counters, 0);
        next.CopyTo(_limits, 0);
        _craneUp = true;
    }

    protected internal override void Tick(long now)
    {
        // The first tick only records the time, and only one frame advances per call however long
        // the gap, since the clock moves to now.
        if (_lastStep == long.MinValue)
            _lastStep = now;
        if (now - _lastStep < FrameTime)
            return;
        _lastStep = now;

        // The population animation cycles through 120 frames, 0 to 119.
        _populationFrame = _populationFrame >= 119 ? 0 : _populationFrame + 1;
        if (_working)
        {
            var frame = _workFrame + 1;
            _workFrame = frame;
            // The work animation runs frames 0 to 89 once and then stops.
            if (frame > 89)
            {
                _working = false;
                _workFrame = 0;
            }
        }

        for (var i = 0; i < _counters.Length; i++)
        {
            var counter = _counters[i] + 1;
            _counters[i] = counter;
            // Example: loop 0 starts at 90 with limit 250; on reaching 250 it restarts from 0 with
            // limit 280, and on the next wrap the limit would be 310, above 300, so it drops to
            // 100.
            if (counter < _limits[i])
                continue;
            _counters[i] = 0;
            _limits[i] += _increments[i];
            if (_limits[i] > 300)
                _limits[i] = 100;
        }

        if (!_crane)
            return;
        // The crane swings between frames 0 and 179, turning at each end.
        if (_craneUp)
        {
            var frame = _craneFrame + 1;
            _craneFrame = frame;
            if (frame > 178)
                _craneUp = false;
        }
        else
        {
            var frame = _craneFrame - 1;
            _craneFrame = frame;
            if (frame < 1)
            {
                _craneUp = true;
                _craneFrame = Math.Max(_craneFrame, 0);
            }
        }
    }

    protected override void Draw(Framebuffer target)
    {
        if (_planet is null || Session is not { } session)
            return;
        var surface = Assets.Pictures(ImageSet.Surface);
        // Surface pictures are grouped per planet class in blocks of 1000, so class 2 uses ids
        // from 3000.
        var backdrop = (_planet.Class + 1) * 1000;
        // Half the extra width, used to centre the scene horizontally.
        var middle = Grown / 2;

        void Send(int picture, int x, int y)
        {
            // Scene y is offset by -20, so a call with y 20 draws at Top.
            if (surface.Get(picture) is { } sprite)
                target.Draw(sprite, Left + middle + x, Top - 20 + y);
        }

        void Backdrop(int picture)
        {
            Send(picture, 0, 20);
            // On a widened pane, the bands on either side are filled with near-black and edged by
            // a one-pixel border line.
            if (middle <= 0)
                return;
            if (surface.Get(picture) is not { } sprite)
                return;
            var black = target.Nearest(0, 0, 0);
            target.FillRect(Left, Top, middle, Height, black);
            target.FillRect(Left + middle + sprite.Width, Top,
                Math.Max(0, Width - middle - sprite.Width), Height, black);
            var border = target.Nearest(110, 115, 125);
            target.FillRect(Left + middle - 1, Top, 1, Height, border);
            target.FillRect(Left + middle + sprite.Width, Top, 1, Height, border);
        }

        // The planet must belong to some star, as First throws otherwise.
        var star = session.Game.Universe.Stars.First(s => s.Planets.Contains(_planet));
        var colony = _planet.Colony;
        if (colony is null || star.Sight[session.Local.Index] != 2)
        {
            Backdrop(backdrop - 50);
            return;
        }

        // Indexed by resource 0 to 3, plus index 4, which selects the backdrop variant below.
        var stacks = Game.FinishedByResource(colony);
        var unfinished = FirstUnfinished(session.Game, colony);
        var resource = unfinished?.Tech.Resource ?? -1;
        var siteX = -1;
        var siteY = -1;
        if (resource is >= 0 and < 4)
        {
            siteX = _siteAt[resource].Left;
            // Each finished stack lifts the site 27 pixels, so resource 2 with 3 stacks puts the
            // site at (158, 229).
            siteY = _siteAt[resource].Top - 27 * stacks[resource];
        }

        var building = unfinished?.Tech.Id ?? -1;
        // A new improvement hides the crane and restarts the work animation, except for resource
        // 4, which gets no work animation.
        if (_building != building)
        {
            _building = building;
            _crane = false;
            _craneFrame = 0;
            if (unfinished is not null && resource != 4)
            {
                _working = true;
                _workFrame = 0;
            }
        }

        // Example: class 0 with stacks[4] of 2 uses picture 1601.
        Backdrop(stacks[4] < 1 ? backdrop - 40 : backdrop + 599 + stacks[4]);

        var population = X87.ToInt(colony.CurrentPopulation);
        var offset = resource is >= 0 and < 4 ? _workOffset[resource] : 0;
        if (Animate)
        {
            if (population > 0)
            {
                // Population above 72 falls in band 4; population 40 on frame 5 draws picture
                // 22005.
                var band = population <= 18 ? 0
                    : population <= 36 ? 1
                    : population <= 54 ? 2
                    : population <= 72 ? 3 : 4;
                Send(20_000 + band * 1000 + _populationFrame, 0, 20);
            }

            // The crane appears once the work animation passes frame 44, its halfway point.
            if (!_crane && _workFrame > 44)
            {
                _crane = true;
                _craneFrame = 0;
            }

            // The crane and the work animation are each drawn in two layers, one before the stacks
            // and one after.
            if (_crane && siteX >= 0 && siteY >= 0)
                Send(30_200 + _craneFrame, siteX - 9, siteY - 70);
            if (_working)
                Send(7900 + _workFrame + offset, 0, siteY < 0 ? siteY : siteY - 185);
        }

        for (var i = 0; i < 4; i++)
        {
            var inProgress = i == resource;
            if ((stacks[i] <= 0) && !inProgress)
                continue;
            // An improvement in progress uses the stack picture 99 ids lower. Example: class 0,
            // resource 0 with 2 finished draws 1251, or 1152 while the next one is being built.
            Send(backdrop + _stackPicture[i] + stacks[i] + (inProgress ? -99 : 0),
                _stackAt[i].Left, _stackAt[i].Top);
        }

        // With Animate off, only the backdrop and the stacks are drawn.
        if (!Animate)
            return;
        if (_crane && siteX >= 0 && siteY >= 0)
            Send(30_000 + _craneFrame, siteX - 40, siteY - 50);
        if (_working)
            Send(7800 + _workFrame + offset, 0, siteY < 0 ? siteY : siteY - 165);
        for (var i = 0; i < _counters.Length; i++)
        {
            // Loop 6, for instance, needs a population above 72 and shows only for the first 15
            // frames of each cycle.
            if (_counters[i] < _loopFrames[i] && population > _loopPopulation[i])
                Send(7000 + i * 100 + _counters[i], 0, 20);
        }
    }

    private static Improvement? FirstUnfinished(Game game, Colony colony)
    {
        var queue = game.UnfinishedImprovements(colony);
        // Head of the unfinished queue, or null when it is empty.
        return queue.Count == 0 ? null : queue[0];
    }
}
