using System;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    /// <summary>
    /// Settings block layout for firmware 7.3 and 7.4. Weighing is a Weighing74 with plain low and
    /// high sorting limits, and there are no categories or fleshing scores.
    /// </summary>
    public class Config74 : ConfigBase
    {
        internal const int Size = 212;

        private Config74()
        {
        }

        /// <summary>
        /// Called by ConfigBase.Parse after the 4 version bytes are consumed, so the reader sits at
        /// the scale name. Fields must be read in exactly the order ConfigBase.Write emits them.
        /// </summary>
        internal static Config74 Parse(ref SpanReader reader, Version fw, Version hw)
        {
            var config = new Config74
            {
                FirmwareVersion = fw,
                HardwareVersion = hw,
                ScaleName = reader.ReadAsciiConfigString(15)
            };
            // The password is always 4 raw bytes, and SetPassword rejects any other length.
            config.SetPassword(reader.ReadSpan(4).ToArray());
            config.LocaleInfo = LocaleInfo.Read(ref reader);
            config.UnitsInfo = UnitsInfo.Read(ref reader);
            config.Sounds = Sounds.Read(ref reader);
            config.Display = Display.Read(ref reader);
            config.Printer = Printer.Read(ref reader);

            config.KeyboardTimeout = reader.ReadUInt16LittleEndian();
            config.PowerOffTimeout = reader.ReadUInt16LittleEndian();
            config.LastFile = reader.ReadByte();
            config.EnableFileParameters = reader.ReadBoolFromByte();
            config.PrinterProtocol = reader.ReadEnum<PrinterProtocol>();
            // Reserved pad byte. ConfigBase.Write emits 0x00 here, so it is read and discarded to
            // keep the following fields aligned.
            reader.ReadByte();
            // This part is version specific: the 7.x weighing block is 28 bytes with no category
            // tables.
            config.Weighing = Weighing74.Read(ref reader);
            config.StatisticParameters = StatisticParameters.Read(ref reader);

            return config;
        }

        /// <summary>
        /// Writes the shared header and common fields first, then the version-specific tail,
        /// mirroring Parse.
        /// </summary>
        internal static void Write(Config74 self, ref SpanWriter writer)
        {
            Write((ConfigBase)self, ref writer);
            // The cast throws InvalidCastException if Weighing was replaced by a non-74 instance.
            Weighing74.Write((Weighing74)self.Weighing, ref writer);
            StatisticParameters.Write(self.StatisticParameters, ref writer);
        }

        /// <summary>
        /// Factory defaults for a 7.4.7 scale on hardware 8.4. The version numbers are written back
        /// into the block header, so they must stay within one byte each.
        /// </summary>
        public static Config74 CreateDefaultConfig()
        {
            // FirmwareVersion is set before ScaleName in this initializer, so the 7.x character
            // set is used to validate "SCALE 1".
            var result = new Config74
            {
                HardwareVersion = new Version(8, 4),
                FirmwareVersion = new Version(7,4, 7),
                ScaleName = "SCALE 1",
                LocaleInfo = new LocaleInfo
                {
                    Country = Config.Country.International,
                    Language = Config.Language.English,
                    CodePage = CodePage.Latin,
                    DateFormat = DateFormat.DDMMYYYY,
                    DateSeparator1 = '.',
                    DateSeparator2 = '.',
                    TimeFormat = TimeFormat.Long24,
                    TimeSeparator = ':',
                    DstType = DstType.Off
                },
                UnitsInfo = new UnitsInfo
                {
                    Range = 30000,
                    Units = Syvilin.Bat.Common.Units.WeightUnits.g,
                    Decimals = 3,
                    MaxDivision = 100,
                    Division = 1
                },
                Sounds = new Sounds
                {
                    ToneDefault = BeepTone.Melody1,
                    ToneLight = BeepTone.Melody2,
                    ToneOk = BeepTone.Melody3,
                    ToneHeavy = BeepTone.Melody4,
                    ToneKeyboard = BeepTone.Tone7,
                    EnableSpecial = true,
                    VolumeKeyboard = 2,
                    VolumeSaving = 9
                },
                Display = new Display
                {
                    DisplayMode = DisplayMode.Basic,
                    DisplayContrast = 32,
                    BacklightMode = BacklightMode.Auto,
                    BacklightIntensity = 9,
                    BacklightDuration = 20
                },
                Printer = new Printer
                {
                    PaperWidth = 32,
                    CommunicationFormat = ComPortSettings.EightBitsNoParity,
                    CommunicationSpeed = 9600
                },
                KeyboardTimeout = 180,
                PowerOffTimeout = 900,
                LastFile = 0,
                EnableFileParameters = true,
                PrinterProtocol = PrinterProtocol.TotalStatistics,
                Weighing = new Weighing74
                {
                    EnableMoreBirds = false,
                    NumberOfBirds = 99,
                    Sorting = new Sorting74 { Mode = SortingMode.None, LowLimit = 1000, HighLimit = 2000 },
                    Saving = new SavingParameters
                    {
                        Mode = SavingMode.Automatic,
                        Filter = 10,
                        StabilisationTime = 5,
                        MinimumWeight = 100,
                        StabilisationRange = 10
                    }
                },
                StatisticParameters = new StatisticParameters
                {
                    UniformityRange = 10,
                    Histogram = new HistogramParameters { Mode = HistogramMode.Range, Range = 30, Step = 10 }
                }
            };

            // The returned object is independent; every nested settings object is freshly created.
            return result;
        }
    }
}
