/*
 * Builds the factory configuration for a scale reporting firmware 7.4.7 on hardware 8.4, filling
 * every shared section with a non-null object. Most values come from Constants, and the rest are
 * literals here. The weighing section is a Weighing74 whose Sorting74 carries only a mode and two
 * limits, with no categories or fleshing scores.
 */
using System;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    public partial class Config74 : ConfigBase
    {
        /// <summary>
        /// Returns a new instance on each call, so a caller may change the result without affecting
        /// later defaults.
        /// </summary>
        public static Config74 CreateDefaultConfig()
        {
            // Object initializer members run in the order written, so HardwareVersion and
            // FirmwareVersion are set before ScaleName. The ScaleName setter therefore already
            // sees major version 7 and checks the name against the older scales' letter set. If
            // ScaleName came before FirmwareVersion, the name would be checked against
            // PermittedInputLeters instead.
            return new Config74
            {
                HardwareVersion = new Version(8, 4),
                FirmwareVersion = new Version(7,4, 7),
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
                    Units = Syvilin.Bat.Common.Units.WeightUnits.kg,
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
                Weighing = new Weighing74
                {
                    EnableMoreBirds = false,
                    NumberOfBirds = 99,
                    Sorting = new Sorting74 { Mode = SortingMode.None, LowLimit = 1000, HighLimit = 2000 },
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
        }
    }
}
