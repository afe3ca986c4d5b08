/*
 * Writes the 8.0 sorting block: a mode byte, three pad bytes, the low and high limits, then the
 * category array followed by the fleshing-score array. Read and Write both walk the arrays in
 * index order, so each position on the scale matches an array index.
 */
using System;
using System.Linq;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    /// <summary>
    /// Sorting 8.0
    /// </summary>
    public class Sorting80
    {
        internal const int Size = 340;

        public SortingMode Mode { get; set; }
        public int LowLimit { get; set; }
        public int HighLimit { get; set; }

        /// <summary>
        /// Fixed at 10 slots, the same count Read loops over. Changing one without the other would
        /// shift every field that follows.
        /// </summary>
        public SortingCategory[] Categories { get; } = new SortingCategory[10];

        /// <summary>
        /// Fixed at 19 slots, matching the count in Read's loop.
        /// </summary>
        public FleshingScore[] FleshingScores { get; } = new FleshingScore[19];

        internal static Sorting80 Read(ref SpanReader reader)
        {
            var self = new Sorting80 {Mode = reader.ReadEnum<SortingMode>()};
            reader.ReadSpan(3);
            self.LowLimit = reader.ReadInt32LittleEndian();
            self.HighLimit = reader.ReadInt32LittleEndian();
            foreach (var i in Enumerable.Range(0, 10))
            {
                self.Categories[i] = SortingCategory.Read(ref reader);
            }

            foreach (var i in Enumerable.Range(0, 19))
            {
                self.FleshingScores[i] = FleshingScore.Read(ref reader);
            }

            return self;
        }

        internal static void Write(Sorting80 self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.Mode);
            writer.WriteSpan(new byte[] {0x00, 0x00, 0x00});
            writer.WriteInt32LittleEndian(self.LowLimit);
            writer.WriteInt32LittleEndian(self.HighLimit);

            // Every slot must be set, because SortingCategory.Write reads each element's fields
            // without a null check.
            foreach (var i in self.Categories)
            {
                SortingCategory.Write(i, ref writer);
            }

            foreach (var i in self.FleshingScores)
            {
                FleshingScore.Write(i, ref writer);
            }
        }
    }
}
