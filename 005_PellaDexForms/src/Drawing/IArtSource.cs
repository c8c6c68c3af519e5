using PellaDex.Render.TrueColor;

namespace PellaDex.Forms.Drawing;

/// <summary>Supplies decoded UI art by name.</summary>
public interface IArtSource
{
    /// <summary>
    /// A null return is allowed, so callers must handle a missing name.
    /// </summary>
    RgbaImage? Get(string name);
}
