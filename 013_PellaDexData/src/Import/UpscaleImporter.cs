using PellaDex.Data.Art;

namespace PellaDex.Data.Import;

// Every picture at double size, generated from the converted ones with the xBRZ filter. Where the
// scaled colour is not one of the palette's, the nearest colour comes from the picture's own 3x3 block.
public static class UpscaleImporter
{
    public const string Folder = "art2x";

    // The pictures are scaled concurrently rather than one after another.
    public static int UpscaleAll(string outFolder, System.Action<int, int>? done = null)
    {
        var art = System.IO.Path.Combine(outFolder, ArtImporter.ArtFolder);
        var files = System.IO.Directory.GetFiles(art, "*.png", System.IO.SearchOption.AllDirectories);
        var made = 0;
        System.Threading.Tasks.Parallel.ForEach(
            files,
            new System.Threading.Tasks.ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, System.Environment.ProcessorCount / 4) },
            file =>
            {
                var target = System.IO.Path.Combine(outFolder, Folder, System.IO.Path.GetRelativePath(art, file));
                // The output mirrors the folder layout under art.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                var original = PellaDex.Data.Png.PngReader.Read(System.IO.File.ReadAllBytes(file));
                var colors = PellaDex.Data.Upscale.Xbrz2x.Scale(ToRgba(original), original.Width, original.Height);
                using var stream = System.IO.File.Create(target);
                PellaDex.Data.Png.PngWriter.Write(stream, new PellaDex.Data.Png.IndexedImage(
                    original.Width * 2, original.Height * 2, ToPalette(colors, original), original.Palette, original.Alpha));
                // done runs on worker threads. Interlocked gives each call a distinct count, but
                // calls may arrive out of order. The count is taken whether or not there is a done.
                var count = System.Threading.Interlocked.Increment(ref made);
                done?.Invoke(count, files.Length);
            });
        return made;
    }

    // Maps the scaled colours back to the source's palette. A pixel less than half opaque stays
    // transparent; any other takes the nearest of the opaque colours in its source pixel's 3x3
    // block, or stays transparent if the block holds none.
    public static byte[] ToPalette(uint[] colors, PellaDex.Data.Png.IndexedImage source)
    {
        var width = source.Width * 2;
        var pixels = new byte[colors.Length];
        // A 3x3 block holds at most nine distinct indices.
        Span<byte> candidates = stackalloc byte[9];
        for (var i = 0; i < colors.Length; i++)
        {
            var pixel = colors[i];
            // Alpha is the top byte, as packed by ToRgba; below 128 is less than half opaque.
            if (pixel >> 24 < 128)
            {
                pixels[i] = Picture.Transparent;
                continue;
            }
            // Each source pixel covers a 2x2 block, so output (5, 3) maps to source (2, 1).
            var x = i % width / 2;
            var y = i / width / 2;
            var count = 0;
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dx = -1; dx <= 1; dx++)
                {
                    // At the edges, clamping repeats border pixels; the duplicate check skips
                    // them.
                    var nx = System.Math.Clamp(x + dx, 0, source.Width - 1);
                    var ny = System.Math.Clamp(y + dy, 0, source.Height - 1);
                    var o = source.Pixels[ny * source.Width + nx];
                    if (o == Picture.Transparent || candidates[..count].IndexOf(o) >= 0)
                    {
                        continue;
                    }
                    candidates[count++] = o;
                }
            }
            pixels[i] = count == 0 ? Picture.Transparent : Nearest(pixel, source, candidates[..count]);
        }
        return pixels;
    }

    private static byte Nearest(uint rgb, PellaDex.Data.Png.IndexedImage source, ReadOnlySpan<byte> candidates)
    {
        // Red is the low byte, matching ToRgba.
        var r = (int)(rgb & 0xff);
        var g = (int)((rgb >> 8) & 0xff);
        var b = (int)((rgb >> 16) & 0xff);
        // On equal distance the first candidate in block order, top-left first, wins.
        var best = candidates[0];
        var bestDistance = int.MaxValue;
        foreach (var candidate in candidates)
        {
            var colour = source.Palette[candidate];
            var dr = colour.R - r;
            var dg = colour.G - g;
            var db = colour.B - b;
            // Green weighs most. The largest value, 9 × 255², fits in an int.
            var distance = 2 * dr * dr + 4 * dg * dg + 3 * db * db;
            if (distance < bestDistance)
            {
                best = candidate;
                bestDistance = distance;
            }
        }
        return best;
    }

    // Alpha comes from the image's transparency table; indices past its end are opaque.
    public static uint[] ToRgba(PellaDex.Data.Png.IndexedImage png)
    {
        var colors = new uint[png.Width * png.Height];
        for (var i = 0; i < colors.Length; i++)
        {
            var index = png.Pixels[i];
            var colour = png.Palette[index];
            // A transparency table shorter than the palette is allowed; missing entries mean
            // opaque.
            var alpha = index < png.Alpha.Count ? png.Alpha[index] : (byte)255;
            // ToPalette and Nearest read back this layout: R low, then G, B, and alpha in the top
            // byte.
            colors[i] = colour.R | ((uint)colour.G << 8) | ((uint)colour.B << 16) | ((uint)alpha << 24);
        }
        return colors;
    }
}
