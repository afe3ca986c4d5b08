/*
 * Holds the 7.x weighing block: a two-byte more-birds flag, the bird count, a Sorting74 and the
 * saving parameters. These add up to 2 + 2 + 12 + 12 = 28 bytes, which is Size. Serialize writes
 * into a buffer of exactly Size bytes, so the sum must stay equal to it.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class Weighing74 : WeighingBase
    {
        internal const int Size = 28;

        public Sorting74 Sorting { get; set; }

        internal static Weighing74 Read(ref SpanReader reader)
        {
            var self = new Weighing74 {EnableMoreBirds = reader.ReadBoolFromUInt16()};
            self.NumberOfBirds = reader.ReadUInt16LittleEndian();
            self.Sorting = Sorting74.Read(ref reader);
            self.Saving = SavingParameters.Read(ref reader);
            return self;
        }

        internal static void Write(Weighing74 self, ref SpanWriter writer)
        {
            writer.WriteBoolToUInt16(self.EnableMoreBirds);
            writer.WriteUInt16LittleEndian(self.NumberOfBirds);
            Sorting74.Write(self.Sorting, ref writer);
            SavingParameters.Write(self.Saving, ref writer);
        }

        internal static byte[] Serialize(Weighing74 self)
        {
            var writer = new SpanWriter(Size);
            Write(self, ref writer);
            return writer.ToArray();
        }

        /// <summary>
        /// Copies the Sorting74 values into a new object and deep-clones Saving, so the clone
        /// shares no reference with this instance. Sorting and Saving must both be set.
        /// </summary>
        public override WeighingBase DeepClone()
        {
            return new Weighing74
            {
                EnableMoreBirds = EnableMoreBirds,
                NumberOfBirds = NumberOfBirds,
                Saving = Saving.DeepClone(),
                Sorting = new Sorting74
                {
                    Mode = Sorting.Mode,
                    LowLimit = Sorting.LowLimit,
                    HighLimit = Sorting.HighLimit
                }
            };
        }
    }
}
