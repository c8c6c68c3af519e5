namespace PellaDex.Render;

using PellaDex.Data.Png;

/// <summary>The picture-parcel drawings a game ships, by number, loaded on first use.</summary>
public sealed class PictureLibrary(Func<int, string> find, Func<int, string>? findHd)
{
    /// <summary>
    /// With no HD folder, pictures load without twins.
    /// </summary>
    public PictureLibrary(string folder, string? hdFolder = null) :
        this(id => Path.Combine(folder, $"{id}.png"), hdFolder is null ? null : id => Path.Combine(hdFolder, $"{id}.png")) { }

    /// <summary>The picture with this number, or none if the resource is not there. A missing picture is remembered as missing.</summary>
    public Sprite? Get(int id)
    {
        if (!_cache.TryGetValue(id, out var sprite))
        {
            var path = find(id);
            // The lookup may give null, and that is treated like a missing file.
            if (path is not null && File.Exists(path))
            {
                var image = PngReader.Read(File.ReadAllBytes(path));
                // The twin is loaded only alongside an existing picture. Whether it is used
                // depends on its size, checked at draw time.
                sprite = new Sprite(image.Width, image.Height, image.Pixels) { Hd = LoadHd(id) };
            }
            // Missing pictures are cached as null, so the disk is not checked for them again.
            _cache[id] = sprite;
        }
        return sprite;
    }

    /// <summary>The picture's ×2 HD twin from the HD folder, or none where there is no folder or no file.</summary>
    private Sprite? LoadHd(int id)
    {
        var path = findHd?.Invoke(id);
        if (path is null || !File.Exists(path)) return null;
        var image = PngReader.Read(File.ReadAllBytes(path));
        return new Sprite(image.Width, image.Height, image.Pixels);
    }

    private readonly Dictionary<int, Sprite?> _cache = [];
}
