/*
 * Reads, writes and creates the configuration for firmware 8.0 scales. ConfigBase.Parse enters
 * Parse after it has read the version bytes. Parse then reads the shared sections in the same
 * order that ConfigBase.Write emits them, followed by the Weighing80 block and the statistic
 * parameters. Write reuses the base writer for the shared prefix and appends the same two trailing
 * blocks, so the two methods must keep matching field orders. CreateDefaultConfig returns a fully
 * populated instance with no null slot in its sorting arrays, which Write needs.
 */
using System;
using SpanDex;
using Bat1.Utils;
using Syvilin.Bat.Common.Units;

namespace Bat1.Config
{
    public class Config80 : ConfigBase
    {
        internal const int Size = 756;

        /// <summary>
        /// Private, so instances come only from Parse or CreateDefaultConfig.
        /// </summary>
        private Config80()
        {
        }

        /// <summary>
        /// Expects the reader to sit just after the firmware and hardware bytes. The fw and hw
        /// values are stored as given and are not read again.
        /// </summary>
        internal static Config80 Parse(ref SpanReader reader, Version fw, Version hw)
        {
            // FirmwareVersion is assigned before ScaleName, and its major is not 7, so the name is
            // checked against PermittedInputLeters. A stored name with any other character makes
            // parsing throw ArgumentException.
            var config = new Config80
            {
                FirmwareVersion = fw,
                HardwareVersion = hw,
                ScaleName = reader.ReadAsciiConfigString(Constants.ScaleNameLength)
            };
            // ToArray copies the bytes out of the source span, so the stored password does not
            // alias the input buffer. SetPassword throws unless exactly PasswordLength bytes were
            // read.
            config.SetPassword(reader.ReadSpan(Constants.PasswordLength).ToArray());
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
            // Skips the padding byte that ConfigBase.Write fills with 0x00; without this read
            // every later field would be off by one.
            reader.ReadByte();
            // This part is version specific: the 8.0 weighing block includes 16 sorting categories
            // and 16 fleshing scores.
            config.Weighing = Weighing80.Read(ref reader);
            config.StatisticParameters = StatisticParameters.Read(ref reader);

            return config;
        }

        /// <summary>
        /// Weighing must hold a Weighing80, because any other WeighingBase fails at the cast with
        /// InvalidCastException. StatisticParameters must also be set.
        /// </summary>
        internal static void Write(Config80 self, ref SpanWriter writer)
        {
            // The cast selects the protected base overload. Without it, overload resolution would
            // pick this method again and recurse.
            Write((ConfigBase)self, ref writer);
            Weighing80.Write((Weighing80)self.Weighing, ref writer);
            StatisticParameters.Write(self.StatisticParameters, ref writer);
        }

        /// <summary>
        /// Factory defaults for an 8.0.5 scale on hardware 8.4. Category and fleshing-score slots
        /// not filled below are empty, as the scale stores an unused slot.
        /// </summary>
        public static Config80 CreateDefaultConfig()
        {
            var result = new Config80
            {
                HardwareVersion = new Version(8, 4),
                FirmwareVersion = new Version(8, 0, 5),
                ScaleName = Constants.Bat1ScaleName,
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
                    Range = Constants.UnitsKilogramRange,
                    Units = default(WeightUnits),
                    Decimals = Constants.UnitsKilogramDecimals,
                    MaxDivision = Constants.UnitsCommonMaxDivision,
                    Division = Constants.UnitsCommonDivision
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
                    VolumeSaving = Constants.VolumeMax
                },
                Display = new Display
                {
                    DisplayMode = DisplayMode.Basic,
                    DisplayContrast = Constants.ContrastDefault,
                    BacklightMode = BacklightMode.Auto,
                    BacklightIntensity = Constants.BacklightMaximum,
                    BacklightDuration = Constants.BacklightDurationDefault
                },
                Printer = new Printer
                {
                    PaperWidth = Constants.PrinterPaperWidth,
                    CommunicationFormat = ComPortSettings.EightBitsNoParity,
                    CommunicationSpeed = Constants.PrinterSpeed
                },
                KeyboardTimeout = Constants.KeyboardTimeout,
                PowerOffTimeout = Constants.PowerOffTimeout,
                LastFile = 0,
                EnableFileParameters = true,
                PrinterProtocol = PrinterProtocol.TotalStatistics,
                Weighing = new Weighing80
                {
                    EnableMoreBirds = false,
                    NumberOfBirds = 99,
                    Sorting = new Sorting80 { Mode = SortingMode.None, LowLimit = 1000, HighLimit = 2000 },
                    Saving = new SavingParameters
                    {
                        Mode = SavingMode.Automatic,
                        Filter = Constants.SavingFilter,
                        StabilisationTime = Constants.SavingStabilisation,
                        MinimumWeight = Constants.SavingMinimumKilograms,
                        StabilisationRange = Constants.SavingRange
                    }
                },
                StatisticParameters = new StatisticParameters
                {
                    UniformityRange = 10,
                    Histogram = new HistogramParameters { Mode = HistogramMode.Range, Range = Constants.HistogramRange, Step = Constants.HistogramStep }
                }
            };

            // Sorting80 allocates both arrays with null slots and exposes them get-only, so their
            // elements are filled in place through this reference.
            var sorting = ((Weighing80)result.Weighing).Sorting;
            // Only slot 0 gets a category. Slots 1 to 15 are empty, because Write passes each slot
            // to SortingCategory.Write.
            sorting.Categories[0] = new SortingCategory { LowLimit = 0, HighLimit = 1, Name = "DEFAULT" };
            // Starts at 1 to keep the DEFAULT category. Bounding the loop by Categories.Length,
            // which is 10 in Sorting80, keeps it in step with the array size.
            for (var i = 1; i < sorting.Categories.Length; i++)
            {
                // Each empty slot gets limits 0 and 0 from the int defaults and an empty name,
                // which passes the Name setter's checks.
                sorting.Categories[i] = new SortingCategory { Name = string.Empty };
            }

            // Nine score names fill slots 0 to 8 of the 16. Slots 9 to 15 are empty.
            var fleshingScoreNames = new[] { "1", "1.5", "2", "2.5", "3", "3.5", "4", "4.5", "5" };
            // FleshingScores has 19 slots, and the loop fills every one of them. For example, i =
            // 4 takes "3" from the table, while i = 9 and later get an empty name.
            for (var i = 0; i < sorting.FleshingScores.Length; i++)
            {
                sorting.FleshingScores[i] = new FleshingScore { Name = i < fleshingScoreNames.Length ? fleshingScoreNames[i] : string.Empty };
            }

            return result;
        }
    }
}
