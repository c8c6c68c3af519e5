/*
 * Draws one of ten history statistics as lines, one per shown player, for up to 16 players. Scaled
 * finds the largest value among the shown series and maps every point to a pixel height. Draw then
 * joins the points left to right, Width / 50 pixels apart, and stops before a -1 point.
 */
using System.Linq;
using PellaDex.Data.Views;
using PellaDex.Render;
using PellaDex.Sim;
using PellaDex.Sim.Numerics; 

namespace PellaDex.Ui.Widgets;
 
/// <summary>A history graph: one lined history statistic per shown empire, 
/// the top scaled to the board's height. Line toggles are display 
/// state.</summary> 
public sealed class HistoryGraphPane : Pane 
{ 
    public const int Players = 16; 

    /// <summary>
    /// All lines start hidden, so nothing is plotted until Show is called.
    /// </summary>
    private readonly bool[] _shown = new bool[Players]; 

    public HistoryGraphPane(ViewNode node, int left, int top) 
        : base(node, left, top) 
    { 
    } 

    public Game? Game { get; set; }

    /// <summary>The open statistic (1..10).</summary> 
    public int Statistic { get; private set; } = 1; 

    /// <summary>
    /// index must be 0 to 15, or the array access throws.
    /// </summary>
    public bool LineShown(int index) => _shown[index]; 

    public void Show(int index, bool shown) => _shown[index] = shown; 

    /// <summary>The stepped statistic, wrapping.</summary> 
    public void Step(int by) 
    { 
        // Wraps only by resetting to the other end: Step(1) from 10 gives 1, and Step(-1) from 1
        // gives 10.
        Statistic += by; 
        if (Statistic > 10) 
        Statistic = 1; 
        if (Statistic < 1) 
        Statistic = 10; 
    } 

    private System.Collections.Generic.IReadOnlyList<int>? Series(int index) 
    { 
        Game? game = Game; 
        // Null without a game or for a player index past the player count. The 1-based statistic
        // becomes a 0-based series index.
        return game is null || index >= game.Players.Count 
            ? null : game.Players[index].History.Series(Statistic - 1); 
    } 

    /// <summary>The scaled series — the top from the largest visible value, 
    /// each point times height/top with the -1 sentinel kept.</summary> 
    public int[][] Scaled() 
    { 
        double top = 0; 
        for (int index = 0; index < Players; index++) 
        if (_shown[index] && Series(index) is System.Collections.Generic.IReadOnlyList<int> series) 
        top = System.Math.Max(top, series.Max(v => (double)v)); 
        // If every shown value is 0, a top of 1 avoids dividing by zero.
        if (top == 0) 
        top = 1; 
        var scaled = new int[Players][]; 
        for (int index = 0; index < Players; index++) 
        if (_shown[index] && Series(index) is System.Collections.Generic.IReadOnlyList<int> series) 
        scaled[index] = series.Select(v => v == -1 ? -1 
            : X87.ToInt(v * (Height / top))).ToArray(); 
        return scaled; 
    } 

    protected override void Draw(Framebuffer target) 
    { 
        base.Draw(target); 
        int[][] data = Scaled(); 
        // Width 300 gives 6 pixels between points.
        int step = Width / 50; 
        for (int index = 0; index < Players; index++) 
        { 
            int[]? series = data[index]; 
            if (series is null) 
            continue; 
            byte color = PlayerColors.For(index); 
            // Heights are measured up from the pane's bottom edge.
            int x = Left, y = Top + Height - series[0]; 
            for (int i = 1; i < series.Length; i++) 
            { 
                int nx = x + step; 
                int ny = Top + Height - series[i]; 
                target.DrawLine(x, y, nx, ny, color); 
                x = nx; 
                y = ny; 
                // Stops before drawing toward a -1 point, so everything after the first sentinel
                // is dropped.
                if (i + 1 < series.Length && series[i + 1] < 0) 
                break; 
            } 
        } 
    } 
} 
