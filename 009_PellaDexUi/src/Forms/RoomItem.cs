using PellaDex.Net.Lobby;

namespace PellaDex.Ui.Forms;

/// <summary>A room as the browse list shows it: its name, how full it is, and whether it
/// needs a password or is already playing.</summary>
public sealed record RoomItem(RoomInfo Room)
{
    /// <summary>
    /// A locked room in play reads like "Alpha  3/8 (password) (playing)".
    /// </summary>
    public override string ToString() =>
        $"{Room.Name}  {Room.Players}/{Room.MaxPlayers}{(Room.Locked ? " (password)" : "")}{(Room.InGame ? " (playing)" : "")}";
}
