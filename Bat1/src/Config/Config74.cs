/*
 * Builds and writes a configuration block whose length is given by Size (0x74 bytes). Parse reads
 * the fields in a fixed order: scale name, password bytes, the locale, units, sound, display and
 * printer sections, two little-endian timeouts, last file, file-parameter flag, printer protocol
 * and one skipped byte, then the weighing and statistic sections. The firmware and hardware
 * versions come from the caller, not from the data. Write passes the object to ConfigBase.Write
 * first and then appends the weighing and statistic sections.
 */
using System;
using System.Linq;

using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public partial class Config74 : ConfigBase
    {
        internal const int Size = 0x74;

        private Config74() { }

        internal static Config74 Parse(ref SpanReader reader, Version fw, Version hw)
        {
            var result = new Config74()
            {
                FirmwareVersion = fw,
                HardwareVersion = hw,
                ScaleName = reader.ReadAsciiConfigString(Constants.ScaleNameLength)
            };

            // ToArray copies the password bytes, so the stored password doesn't point into the
            // reader's buffer.
            result.SetPassword(reader.ReadSpan(Constants.PasswordLength).ToArray());
            result.LocaleInfo = LocaleInfo.Read(ref reader);
            result.UnitsInfo = UnitsInfo.Read(ref reader);
            result.Sounds = Sounds.Read(ref reader);
            result.Display = Display.Read(ref reader);
            result.Printer = Printer.Read(ref reader);
            result.KeyboardTimeout = reader.ReadUInt16LittleEndian();
            result.PowerOffTimeout = reader.ReadUInt16LittleEndian();
            result.LastFile = reader.ReadByte();
            result.EnableFileParameters = reader.ReadBoolFromByte();
            result.PrinterProtocol = reader.ReadEnum<PrinterProtocol>();
            // One byte between the printer protocol and the weighing section is read and dropped,
            // so the sections after it start at the right position.
            reader.ReadByte();

            result.Weighing = Weighing74.Read(ref reader);
            result.StatisticParameters = StatisticParameters.Read(ref reader);
            return result;
        }        

        internal static void Write(Config74 self, ref SpanWriter writer)
        {
            ConfigBase.Write(self, ref writer);
            
            Weighing74.Write(self.Weighing as Weighing74, ref writer);
            StatisticParameters.Write(self.StatisticParameters, ref writer);
        }
    }
}
