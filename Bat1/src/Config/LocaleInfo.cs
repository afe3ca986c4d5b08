/*
 * Reads and writes the twelve-byte locale block. It holds country and language, two reserved
 * bytes, then code page, date format, two date separators, time format, time separator, DST type
 * and a final reserved byte. Each separator takes one byte, so a char is widened from a byte on
 * read and narrowed back to a byte on write.
 */
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public class LocaleInfo
    {
        internal const int Size = 12;

        public Country Country { get; set; }
        public Language Language { get; set; }
        public CodePage CodePage { get; set; }
        public DateFormat DateFormat { get; set; }
        public char DateSeparator1 { get; set; }
        public char DateSeparator2 { get; set; }
        public TimeFormat TimeFormat { get; set; }
        public char TimeSeparator { get; set; }
        public DstType DstType { get; set; }

        internal static LocaleInfo Read(ref SpanReader reader)
        {
            var self = new LocaleInfo
            {
                Country = reader.ReadEnum<Country>(),
                Language = reader.ReadEnum<Language>()
            };
            reader.ReadUInt16LittleEndian();
            self.CodePage = reader.ReadEnum<CodePage>();
            self.DateFormat = reader.ReadEnum<DateFormat>();
            // Only characters up to U+00FF can be stored and read back unchanged, since the
            // separator is held in one byte.
            self.DateSeparator1 = (char) reader.ReadByte();
            self.DateSeparator2 = (char) reader.ReadByte();
            self.TimeFormat = reader.ReadEnum<TimeFormat>();
            self.TimeSeparator = (char) reader.ReadByte();
            self.DstType = reader.ReadEnum<DstType>();
            // Skips the final reserved byte so the reader ends at the next section. Write puts 0
            // in this byte.
            reader.ReadByte();

            return self;
        }

        internal static void Write(LocaleInfo self, ref SpanWriter writer)
        {
            writer.WriteByte((byte) self.Country);
            writer.WriteByte((byte) self.Language);
            writer.WriteUInt16LittleEndian(0);
            writer.WriteByte((byte) self.CodePage);
            writer.WriteByte((byte) self.DateFormat);
            writer.WriteByte((byte) self.DateSeparator1);
            writer.WriteByte((byte) self.DateSeparator2);
            writer.WriteByte((byte) self.TimeFormat);
            writer.WriteByte((byte) self.TimeSeparator);
            writer.WriteByte((byte) self.DstType);
            writer.WriteByte(0);
        }
    }
}
