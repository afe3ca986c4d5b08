/*
 * Reads and writes the sorting block of a weighing configuration as a fixed binary layout. The
 * layout is a mode byte, three padding bytes, little-endian low and high limits, the category
 * records, then sixteen fleshing-score records. Read and Write must walk the fields in the same
 * order so that the bytes round-trip. Both arrays have a fixed length and are exposed as spans, so
 * callers can replace elements but cannot resize them.
 */
using System;
using Bat1.Utils;
using SpanDex;

namespace Bat1.Config
{
    public class Sorting80 : Sorting74
    {
        /// <summary>
        /// Byte length of the serialized block, used by callers to size buffers.
        /// </summary>
        internal const int Size = 652;

        private readonly SortingCategory[] categories = new SortingCategory[Constants.WeighingSortingCategoriesCount];
        private readonly FleshingScore[] fleshingScores = new FleshingScore[16];

        public Span<SortingCategory> Categories => categories;
        public Span<FleshingScore> FleshingScores => fleshingScores;

        internal static Sorting80 Read(ref SpanReader reader)
        {
            var configuration = new Sorting80
            {
                Mode = reader.ReadEnum<SortingMode>(),
            };

            // Skips the three padding bytes that follow the mode byte, so that LowLimit starts
            // four bytes in.
            reader.ReadSpan(3);

            configuration.LowLimit = reader.ReadInt32LittleEndian();
            configuration.HighLimit = reader.ReadInt32LittleEndian();

            for (var i = 0; i < configuration.Categories.Length; i++)
            {
                // Fills every slot in order; a short or corrupt buffer makes the reader fail
                // part-way.
                configuration.Categories[i] = SortingCategory.Read(ref reader);
            }

            for (var i = 0; i < configuration.FleshingScores.Length; i++)
            {
                configuration.FleshingScores[i] = FleshingScore.Read(ref reader);
            }

            return configuration;
        }

        internal static void Write(Sorting80 self, ref SpanWriter writer)
        {
            writer.WriteByte((byte)self.Mode);
            // Writes the three zero padding bytes that Read skips; leaving them out would shift
            // every later field.
            writer.WriteSpan(new byte[] { 0x00, 0x00, 0x00 });

            writer.WriteInt32LittleEndian(self.LowLimit);
            writer.WriteInt32LittleEndian(self.HighLimit);

            // Passes each slot to SortingCategory.Write, including slots that were never assigned.
            for (var i = 0; i < self.Categories.Length; i++)
            {
                SortingCategory.Write(self.Categories[i], ref writer);
            }

            for (var i = 0; i < self.FleshingScores.Length; i++)
            {
                FleshingScore.Write(self.FleshingScores[i], ref writer);
            }
        }
    }
}
