/*
 * Maps the weighing-units block to twelve bytes: a four-byte range, a unit byte, a decimals byte,
 * a two-byte maximum division and a four-byte division. All fields are little-endian with no
 * padding, and Read and Write list them in the same order, so adding a field means changing both.
 */
using SpanDex;
using Bat1.Utils;
using Syvilin.Bat.Common.Units;

namespace Bat1.Config
{
    public class UnitsInfo
    {
        internal const int Size = 12;

        public uint Range { get; set; }

        public WeightUnits Units { get; set; }

        public byte Decimals { get; set; }

        public ushort MaxDivision { get; set; }

        public int Division { get; set; }

        internal static UnitsInfo Read(ref SpanReader reader)
        {
            return new UnitsInfo
            {
                Range = reader.ReadUInt32LittleEndian(),
                Units = reader.ReadEnum<WeightUnits>(),
                Decimals = reader.ReadByte(),
                MaxDivision = reader.ReadUInt16LittleEndian(),
                Division = reader.ReadInt32LittleEndian()
            };
        }

        internal static void Write(UnitsInfo self, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.Range);
            writer.WriteByte((byte) self.Units);
            writer.WriteByte(self.Decimals);
            writer.WriteUInt16LittleEndian(self.MaxDivision);
            writer.WriteInt32LittleEndian(self.Division);
        }
    }
}
