using System.Collections.Generic;

namespace PellaDex.Data.Tables;

/// <summary>
/// The per‑type combat‑sprite maps: a sprite ID for each key, and for some keys a width and height.
/// </summary>
/// <param name="Rows">The sprite ID for each key.</param>
/// <param name="Sizes">(Width, Height) for each key that has a size.</param>
public sealed record CombatSprites(
    Dictionary<int, int> Rows,
    Dictionary<int, (int Width, int Height)> Sizes);
