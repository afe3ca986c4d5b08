/*
 * Maps the display settings to and from an eight-byte block. The block holds mode, contrast, two
 * reserved bytes, backlight mode, intensity and a two-byte little-endian duration, which add up to
 * Size.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class Display
    {
        internal const int Size = 8;

        public DisplayMode DisplayMode { get; set; }

        public byte DisplayContrast { get; set; }

        public BacklightMode BacklightMode { get; set; }

        public byte BacklightIntensity { get; set; }

        public ushort BacklightDuration { get; set; }

        internal static Display Read(ref SpanReader reader)
        {
            var self = new Display
            {
                DisplayMode = reader.ReadEnum<DisplayMode>(),
                DisplayContrast = reader.ReadByte()
            };

            // Discards the two reserved bytes. Write puts zeros there, so whatever the scale held
            // in them is not kept.
            reader.ReadUInt16LittleEndian();
            self.BacklightMode = reader.ReadEnum<BacklightMode>();
            self.BacklightIntensity = reader.ReadByte();
            self.BacklightDuration = reader.ReadUInt16LittleEndian();

            return self;
        }

        internal static void Write(Display self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.DisplayMode);
            writer.WriteByte(self.DisplayContrast);
            writer.WriteUInt16LittleEndian(0);
            writer.WriteByte((byte) self.BacklightMode);
            writer.WriteByte(self.BacklightIntensity);
            writer.WriteUInt16LittleEndian(self.BacklightDuration);
        }
    }
}
