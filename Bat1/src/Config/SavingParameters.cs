/*
 * Holds the automatic-saving settings of a weighing block and writes them as twelve bytes. The
 * bytes are mode, filter, stabilisation time, one pad byte, a four-byte minimum weight, a two-byte
 * stabilisation range and two final pad bytes. DeepClone gives an independent copy, which
 * Weighing74.DeepClone uses.
 */
using System;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class SavingParameters : ICloneable
    {
        internal const int Size = 12;

        public SavingMode Mode { get; set; }
        public byte Filter { get; set; }
        public byte StabilisationTime { get; set; }

        /// <summary>
        /// Minimum Weight
        /// </summary>
        public int MinimumWeight { get; set; }
        public ushort StabilisationRange { get; set; }

        internal static SavingParameters Read(ref SpanReader reader)
        {
            var self = new SavingParameters
            {
                Mode = reader.ReadEnum<SavingMode>(),
                Filter = reader.ReadByte(),
                StabilisationTime = reader.ReadByte()
            };
            // Pad byte before the four-byte weight; Write puts 0x00 here.
            reader.ReadByte();
            self.MinimumWeight = reader.ReadInt32LittleEndian();
            self.StabilisationRange = reader.ReadUInt16LittleEndian();
            // Final pad, read only to move the reader on to the next block.
            reader.ReadUInt16LittleEndian();
            return self;
        }

        internal static void Write(SavingParameters self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.Mode);
            writer.WriteByte(self.Filter);
            writer.WriteByte(self.StabilisationTime);
            writer.WriteByte(0x00);
            writer.WriteInt32LittleEndian(self.MinimumWeight);
            writer.WriteUInt16LittleEndian(self.StabilisationRange);
            writer.WriteUInt16LittleEndian(0x00);
        }

        public object Clone()
        {
            return DeepClone();
        }

        public SavingParameters DeepClone()
        {
            // All five properties are value types, so copying them one by one makes the copy fully
            // independent of this instance.
            return new SavingParameters
            {
                Mode = Mode,
                Filter = Filter,
                StabilisationTime = StabilisationTime,
                MinimumWeight = MinimumWeight,
                StabilisationRange = StabilisationRange
            };
        }
    }
}
