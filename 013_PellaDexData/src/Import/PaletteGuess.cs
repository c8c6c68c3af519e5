using PellaDex.Data.Art;

namespace PellaDex.Data.Import;

// Guesses which palette a picture was drawn with. Neighbouring pixels of a picture mostly share a
// colour whatever the palette, so each palette is scored by how much a jump between neighbours
// costs under its own colours, against what a jump between pixels picked across the picture costs.
public static class PaletteGuess
{
    public const int GroupSize = 50;
    private const int MaxPairs = 4000;
    /// <summary>
    /// Used when a group has no far pairs, so it must be a valid index in every palette list passed
    /// in.
    /// </summary>
    private const int DefaultPalette = 5;
    private const double OverrideRatio = 1.5;
    private const int MinPairsToOverride = 50;
    private const double LooksAlikeShare = 0.05;

    // Near includes equal pairs, so identical colours cost nothing.
    public sealed record Measurement(double[] Near, double[] Far, int Pairs)
    {
        /// <summary>
        /// Lower is better; the floor of 1 avoids division by zero. Near 300 and Far 1200 score
        /// 0.25.
        /// </summary>
        public double Score(int palette) => Near[palette] / System.Math.Max(Far[palette], 1);

        public int Best()
        {
            var best = 0;
            // The strict comparison lets the lowest index win a tie.
            for (var p = 1; p < Near.Length; p++)
            {
                if (Score(p) < Score(best))
                {
                    best = p;
                }
            }
            return best;
        }
    }

    public static Measurement Measure(Picture picture, System.Collections.Generic.IReadOnlyList<Palette> palettes)
    {
        var (near, far) = SamplePairs(picture);
        var nearSums = new double[palettes.Count];
        var farSums = new double[palettes.Count];
        for (var p = 0; p < palettes.Count; p++)
        {
            nearSums[p] = Sum(near, palettes[p]);
            farSums[p] = Sum(far, palettes[p]);
        }
        return new Measurement(nearSums, farSums, near.Count);
    }

    public sealed record GroupChoice(int Palette, int RunnerUp, double Margin);

    // The members of a group are measured together: their sums decide the palette and the
    // runner-up, and the margin is how much worse the runner-up scores.
    public static GroupChoice ChooseForGroup(System.Collections.Generic.IReadOnlyList<Measurement> members, int paletteCount)
    {
        var near = new double[paletteCount];
        var far = new double[paletteCount];
        foreach (var member in members)
        {
            for (var p = 0; p < paletteCount; p++)
            {
                near[p] += member.Near[p];
                far[p] += member.Far[p];
            }
        }
        // No far pairs means no member had two drawn sampled cells. The infinite margin keeps
        // IsUncertain false.
        if (far.All(f => f == 0))
        {
            return new GroupChoice(DefaultPalette, DefaultPalette, double.PositiveInfinity);
        }
        var measurement = new Measurement(near, far, members.Sum(m => m.Pairs));
        var best = measurement.Best();
        // Starts at any index other than best, so at least two palettes are needed.
        var runnerUp = best == 0 ? 1 : 0;
        for (var p = 0; p < paletteCount; p++)
        {
            if (p != best && measurement.Score(p) < measurement.Score(runnerUp))
            {
                runnerUp = p;
            }
        }
        // Runner-up 0.33 against best 0.30 gives a margin of 1.1. The floor keeps a zero best
        // score from dividing by zero.
        return new GroupChoice(best, runnerUp, measurement.Score(runnerUp) / System.Math.Max(measurement.Score(best), 1e-9));
    }

    // A picture keeps its group's palette unless it has enough pairs of its own and its best
    // palette scores clearly better.
    public static int ChooseForPicture(Measurement m, GroupChoice group)
    {
        // Pairs counts near pairs only.
        if (m.Pairs < MinPairsToOverride)
        {
            return group.Palette;
        }
        var best = m.Best();
        // Group 0.45 against best 0.30 is exactly 1.5, which is not below the ratio, so the
        // picture's own best wins.
        return m.Score(group.Palette) / System.Math.Max(m.Score(best), 1e-9) < OverrideRatio
            ? group.Palette : best;
    }

    // A group's choice that won by less than 10% and whose runner-up changes at least 5% of the
    // picture's pixels is a guess.
    public static bool IsUncertain(Picture picture, int chosen, GroupChoice group, System.Collections.Generic.IReadOnlyList<Palette> palettes)
        => chosen == group.Palette && group.Margin < 1.1 && DifferentShare(picture, palettes[group.Palette], palettes[group.RunnerUp]) >= LooksAlikeShare;

    // Cells are sampled at a fixed stride and paired with their right and lower neighbours; the far
    // pairs are picked among the drawn cells in a fixed pseudo-random order. Transparent pixels are
    // left out of pairs.
    private static (System.Collections.Generic.List<(byte A, byte B)> Near, System.Collections.Generic.List<(byte A, byte B)> Far) SamplePairs(Picture picture)
    {
        var width = picture.Width;
        var pixels = picture.Pixels;
        var near = new System.Collections.Generic.List<(byte, byte)>();
        var drawn = new System.Collections.Generic.List<int>();
        // 64000 pixels give a stride of 16, so about 4000 cells are sampled, each giving up to two
        // near pairs. Below 4000 pixels, every pixel is sampled.
        var step = System.Math.Max(1, pixels.Length / MaxPairs);
        for (var i = 0; i < pixels.Length; i += step)
        {
            if (pixels[i] == Picture.Transparent)
            {
                continue;
            }
            drawn.Add(i);
            // Checks that the right neighbour is on the same row.
            if (i % width + 1 < width && pixels[i + 1] != Picture.Transparent)
            {
                near.Add((pixels[i], pixels[i + 1]));
            }
            if (i + width < pixels.Length && pixels[i + width] != Picture.Transparent)
            {
                near.Add((pixels[i], pixels[i + width]));
            }
        }
        var far = new System.Collections.Generic.List<(byte, byte)>(near.Count);
        // As many far pairs as near ones, so a palette's Near and Far sums weigh the same number
        // of pairs. With fewer than two drawn cells, Far stays empty.
        for (var i = 0; i < near.Count && drawn.Count > 1; i++)
        {
            // Fixed multipliers make the same picture always give the same pairs. long keeps the
            // products from overflowing.
            var a = drawn[(int)(i * 7919L % drawn.Count)];
            var b = drawn[(int)((i * 104729L + drawn.Count / 2) % drawn.Count)];
            far.Add((pixels[a], pixels[b]));
        }
        return (near, far);
    }

    private static double Sum(System.Collections.Generic.List<(byte A, byte B)> pairs, Palette palette)
    {
        // Each pair adds at most 3 × 255 = 765.
        long sum = 0;
        foreach (var (a, b) in pairs)
        {
            var shadeA = palette[a];
            var shadeB = palette[b];
            sum += System.Math.Abs(shadeA.R - shadeB.R) + System.Math.Abs(shadeA.G - shadeB.G) + System.Math.Abs(shadeA.B - shadeB.B);
        }
        return sum;
    }

    // Transparent pixels do not count.
    private static double DifferentShare(Picture picture, Palette a, Palette b)
    {
        var counted = 0;
        var differ = 0;
        foreach (var index in picture.Pixels)
        {
            if (index == Picture.Transparent)
            {
                continue;
            }
            counted++;
            // Compares the colours the two palettes give an index, not the index itself.
            if (a[index] != b[index])
            {
                differ++;
            }
        }
        return counted == 0 ? 0 : (double)differ / counted;
    }
}
