/*
 * Writes the statistics settings: one uniformity-range byte, three pad bytes and the eight-byte
 * histogram block, twelve bytes in all.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    /// <summary>
    /// Statistic parameters
    /// </summary>
    public class StatisticParameters
    {
        internal const int Size = 12;

        public byte UniformityRange { get; set; }
        public HistogramParameters Histogram { get; set; }

        internal static StatisticParameters Read(ref SpanReader reader)
        {
            var self = new StatisticParameters { UniformityRange = reader.ReadByte() };
            // Skips the three pad bytes, which Write fills with zeros.
            reader.ReadSpan(3);
            self.Histogram = HistogramParameters.Read(ref reader);
            return self;
        }

        internal static void Write(StatisticParameters self, ref SpanWriter writer)
        {
            writer.WriteByte(self.UniformityRange);
            writer.WriteSpan(new byte[] {0x00, 0x00, 0x00});
            // Histogram must be set, as the nested writer reads its fields without a null check.
            HistogramParameters.Write(self.Histogram, ref writer);
        }
    }
}
