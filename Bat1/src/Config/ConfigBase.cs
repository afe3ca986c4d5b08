/*
 * Holds the settings shared by every supported firmware layout and decides which layout to parse.
 * Parse reads three firmware bytes and one hardware byte, then hands the same reader to the
 * Config74 or Config80 parser, which continues with the shared sections in order. Write is the
 * matching prefix writer, and Config80.Write calls it before appending its own blocks. The scale
 * name is checked on every assignment against a letter set chosen by FirmwareVersion, so that
 * version must be set before the name.
 */
using System;
using System.Globalization;
using System.Linq;
using SpanDex;
using Syvilin.Bat.Common.Units;
using Bat1.Utils;

namespace Bat1.Config
{
    public abstract class ConfigBase
    {
        /// <summary>
        /// Always holds PasswordLength bytes, because the initializer allocates that size and
        /// SetPassword rejects null and any other length.
        /// </summary>
        private byte[] password = new byte[Constants.PasswordLength];
        private string scaleName;
        public Version FirmwareVersion { get; protected set; }
        public Version HardwareVersion { get; protected set; }
        /// <summary>
        /// The runtime type must match the subclass, as Config80.Write casts this value to
        /// Weighing80.
        /// </summary>
        public WeighingBase Weighing { get; internal set; }

        public string ScaleName
        {
            get { return scaleName; }
            set
            {
                // Validation runs before the store, so a rejected name leaves the previous value
                // in place.
                CheckScaleName(value);
                scaleName = value;
            }
        }

        private void CheckScaleName(string name)
        {
            // Null, empty and whitespace-only names all throw here.
            if (string.IsNullOrWhiteSpace(name) || name.Length == 0)
            {
                throw new ArgumentException(Properties.Resources.ScaleNameEmpty);
            }

            if (name.Length > Constants.ScaleNameLength)
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.ScaleNameTooLong,
                        Constants.ScaleNameLength), nameof(name));
            }

            var allowedLetters = Constants.PermittedInputLeters;
            // A null FirmwareVersion yields null rather than 7, so PermittedInputLeters applies
            // until a version is assigned.
            if (FirmwareVersion?.Major == 7)
            {
                allowedLetters = Constants.PermittedInputLetersOldScales;
            }

            // Every character must appear in the chosen set, and the first one that does not fails
            // the check.
            if (!name.All(ch => allowedLetters.Contains(ch)))
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.InvalidCharacters, @"Scale name"),
                    nameof(name));
            }
        }

        /// <summary>
        /// Returns the stored array itself, so changes made by the caller change this
        /// configuration's password.
        /// </summary>
        public byte[] GetPassword()
        {
            return password;
        }

        public void SetPassword(byte[] value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (value.Length != Constants.PasswordLength)
                throw new ArgumentException(
                    "Array size differs from requested size 4.",
                    nameof(value));
            // Keeps the caller's array reference rather than a copy.
            password = value;
        }

        public LocaleInfo LocaleInfo { get; set; }

        public UnitsInfo UnitsInfo { get; set; }

        public Sounds Sounds { get; set; }

        public Display Display { get; set; }

        public Printer Printer { get; set; }

        public ushort KeyboardTimeout { get; set; }

        public ushort PowerOffTimeout { get; set; }

        public byte LastFile { get; set; }

        public bool EnableFileParameters { get; set; }

        public PrinterProtocol PrinterProtocol { get; set; }

        public StatisticParameters StatisticParameters { get; set; }

        private static Version ParseFirmwareVersion(ref SpanReader reader)
        {
            // Example: the bytes 04 07 read little-endian as 0x0704, giving major 7 and minor 4.
            // With a build byte of 07, the result is version 7.4.7.
            var value = reader.ReadUInt16LittleEndian();
            var build = reader.ReadByte();
            return new Version(value >> 8, value & 0xff, build);
        }

        private static Version ParseHardwareVersion(ref SpanReader reader)
        {
            // The two hex digits of the byte are read as decimal digits, so 0x84 becomes "84" and
            // then version 8.4.
            var hwByte = reader.ReadByte();
            var hardwareVersion =
                hwByte.ToString(@"x2", CultureInfo.InvariantCulture);
            // A raw value of 1 gives "01" and is mapped to 7.5. Bytes below 0x10 keep a leading
            // zero, so the two-digit indexing below does not fail.
            if (hardwareVersion == "01")
                hardwareVersion = "75";
            // A hex digit from a to f has no numeric value, and GetNumericValue returns -1 for it.
            // The Version constructor then throws ArgumentOutOfRangeException.
            var hardwareVersionMajor =
                (int) char.GetNumericValue(hardwareVersion, 0);
            var hardwareVersionMinor =
                (int) char.GetNumericValue(hardwareVersion, 1);

            return new Version(hardwareVersionMajor, hardwareVersionMinor);
        }

        private static byte HardwareVersionRawValue(Version hw)
        {
            // Reverses ParseHardwareVersion: 8.4 joins to "84", which parses as hex to 0x84.
            // Version 7.5 is written as 0x75, not as the raw 0x01 it may have been read from.
            // Major and minor must each be one digit for the text to stay two hex digits.
            return byte.Parse($"{hw.Major}{hw.Minor}", NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        private static ushort FirmwareVersionRawValue(Version fw)
        {
            // Puts major in the high byte and minor in the low byte, so 7.4 gives 0x0704. Build is
            // written separately as its own byte.
            return (ushort) ((fw.Major << 8) | fw.Minor);
        }

        /// <summary>
        /// Only versions 7.3, 7.4 and 8.0 are accepted. Any other major or minor, such as 7.5 or
        /// 8.1, throws NotSupportedException with the parsed version in the message.
        /// </summary>
        public static ConfigBase Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            var fwVersion = ParseFirmwareVersion(ref reader);
            var hwVersion = ParseHardwareVersion(ref reader);

            if (fwVersion.Major == 7)
            {
                if (fwVersion.Minor == 4 || fwVersion.Minor == 3)
                {
                    return Config74.Parse(ref reader, fwVersion, hwVersion);
                }
            }
            else if (fwVersion.Major == 8)
            {
                if (fwVersion.Minor == 0)
                {
                    return Config80.Parse(ref reader, fwVersion, hwVersion);
                }
            }

            throw new NotSupportedException(
                string.Format(CultureInfo.InvariantCulture, Properties.Resources.FwNotSupported, fwVersion));
        }

        protected static void Write(ConfigBase self, ref SpanWriter writer)
        {
            if (self == null) throw new ArgumentNullException(nameof(self));

            // The field order here must equal the read order in ParseFirmwareVersion,
            // ParseHardwareVersion and the subclass Parse methods.
            writer.WriteUInt16LittleEndian(FirmwareVersionRawValue(self.FirmwareVersion));
            writer.WriteByte((byte) self.FirmwareVersion.Build);
            writer.WriteByte(HardwareVersionRawValue(self.HardwareVersion));
            writer.WriteAsciiConfigString(self.ScaleName, Constants.ScaleNameLength);
            // Always writes PasswordLength bytes, as SetPassword's length check guarantees.
            writer.WriteSpan(self.GetPassword());
            LocaleInfo.Write(self.LocaleInfo, ref writer);
            UnitsInfo.Write(self.UnitsInfo, ref writer);
            Sounds.Write(self.Sounds, ref writer);
            Display.Write(self.Display, ref writer);
            Printer.Write(self.Printer, ref writer);

            writer.WriteUInt16LittleEndian(self.KeyboardTimeout);
            writer.WriteUInt16LittleEndian(self.PowerOffTimeout);
            writer.WriteByte(self.LastFile);
            writer.WriteBoolToByte(self.EnableFileParameters);
            writer.WriteByte((byte) self.PrinterProtocol);
            // Padding byte, which Config80.Parse skips with a single ReadByte.
            writer.WriteByte(0x00);
        }
    }
}
