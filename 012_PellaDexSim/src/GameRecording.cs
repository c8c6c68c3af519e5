using System.Collections.Generic;
using PellaDex.Sim.Commands;

namespace PellaDex.Sim
{
    // Recorded commands with their clock, and the state hashes.
    public sealed class GameRecording
    {
        /// <summary>
        /// Each command keeps its clock so a replay can reissue it in order.
        /// </summary>
        public List<(long Clock, Command Command)> Commands { get; } = new();
        public List<ulong> Hashes { get; } = new();
    }
}
