namespace PellaDex.Modding;

/// <summary>
/// The one point a mod's library presents to the game: its public class implementing
/// this interface is constructed, and <see cref="Load"/> is called once the library is
/// read.
/// </summary>
public interface IMod
{
    /// <summary>
    /// Called once, when the game loads the mod.
    /// </summary>
    void Load(ModContext context);
}
