/*
 * Decodes the header shared by every technology record. It reads fourteen little-endian 32-bit
 * integers in order through a RecordReader, and leaves that reader advanced for the caller's
 * kind-specific fields.
 */
using System.Buffers.Binary;
using PellaDex.Data.Resources;
using PellaDex.Data.Text;

namespace PellaDex.Data.Tables.Tech;

/// <summary>The data common to every technology. Packed delphi records carry no padding
/// between fields.
/// <para>What the two "unused" fields once referred to is not known.</para></summary>
public sealed record TechBase(
        int TechId,
        int Picture,
        int ResearchGroup,
        int ResearchCost,
        int Cost,
        int BuildCost,
        int Kind,
        IReadOnlyList<int> Prerequisites,
        int HitPoints,
        int Size,
        int Unused13,
        int Unused14)
{
        /// <summary>
        /// TechId is offset by 100000, so TechId 42 gives 100042.
        /// </summary>
        public int StringListId => 100000 + TechId;

        /// <summary>
        /// Consumes exactly 56 bytes, and a body that is too short makes the reader throw
        /// ResourceFormatException.
        /// </summary>
        internal static TechBase Read(scoped ref RecordReader r)
        {
                int tech_id = r.Int32();
                int picture = r.Int32();
                int research_group = r.Int32();
                int research_cost = r.Int32();
                int cost = r.Int32();
                int build_cost = r.Int32();
                int kind = r.Int32();
                // The four prerequisites are four consecutive integers.
                int[] prerequisites = [r.Int32(), r.Int32(), r.Int32(), r.Int32()];
                int hit_points = r.Int32();
                int size = r.Int32();
                int unused_13 = r.Int32();
                int unused_14 = r.Int32();

                return new TechBase(tech_id, picture, research_group, research_cost,
                        cost, build_cost, kind, prerequisites, hit_points, size,
                        unused_13, unused_14);
        }
}
