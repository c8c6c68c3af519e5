using System.Collections.Generic;
using PellaDex.Sim.Commands;

namespace PellaDex.Sim
{
    // Recorded commands with their tick, and the state hashes.
    public sealed class GameRecording
    {
        /// <summary>
        /// Each command keeps its tick (the hashes recorded before it) so a replay can reissue it in order.
        /// </summary>
        public List<(long Tick, Command Command)> Commands { get; } = new();
        public List<ulong> Hashes { get; } = new();
    }
}
