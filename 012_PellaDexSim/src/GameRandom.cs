/*
 * Yields a repeatable int sequence from a seed; each Next call advances the state once and
 * increments Draws.
 */
using System;

namespace PellaDex.Sim
{
    // Linear congruential generator: Next in [0,n).
    public sealed class GameRandom
    {
        private uint _state;
        public GameRandom(uint seed) => _state = seed;
        public uint State => _state;
        public long Draws { get; private set; }
        public void Seed(uint seed) => _state = seed;
        public int Next(int n)
        {
            if (n == 0) throw new ArgumentOutOfRangeException(nameof(n));
            Draws++;
            _state = _state * 1103515245u + 12345u;
            // Uses only bits 16–30 of the state (0–32767) before the modulo; for example, 32767 %
            // 6 gives 1.
            return (int)(((_state >> 16) & 0x7FFF) % (uint)n);
        }
    }
}
