/*
 * Maps the sound settings to eight single-byte fields: five tone values, a special-sound switch
 * and two volumes. Read and Write use the same order with no padding.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class Sounds
    {
        internal const int Size = 8;

        public BeepTone ToneDefault { get; set; }

        public BeepTone ToneLight { get; set; }

        public BeepTone ToneOk { get; set; }

        public BeepTone ToneHeavy { get; set; }

        public BeepTone ToneKeyboard { get; set; }

        public bool EnableSpecial { get; set; }

        public byte VolumeKeyboard { get; set; }

        public byte VolumeSaving { get; set; }

        /// <summary>
        /// Any nonzero switch byte reads as true.
        /// </summary>
        internal static Sounds Read(ref SpanReader reader)
        {
            return new Sounds
            {
                ToneDefault = reader.ReadEnum<BeepTone>(),
                ToneLight = reader.ReadEnum<BeepTone>(),
                ToneOk = reader.ReadEnum<BeepTone>(),
                ToneHeavy = reader.ReadEnum<BeepTone>(),
                ToneKeyboard = reader.ReadEnum<BeepTone>(),
                EnableSpecial = reader.ReadByte() != 0x00,
                VolumeKeyboard = reader.ReadByte(),
                VolumeSaving = reader.ReadByte()
            };
        }

        internal static void Write(Sounds self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.ToneDefault);
            writer.WriteByte((byte) self.ToneLight);
            writer.WriteByte((byte) self.ToneOk);
            writer.WriteByte((byte) self.ToneHeavy);
            writer.WriteByte((byte) self.ToneKeyboard);
            // The switch is written as exactly 0x01 or 0x00, so a stored 0x02 reads as true and is
            // written back as 0x01.
            writer.WriteByte((byte) (self.EnableSpecial ? 0x01 : 0x00));
            writer.WriteByte(self.VolumeKeyboard);
            writer.WriteByte(self.VolumeSaving);
        }
    }
}
