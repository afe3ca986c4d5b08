using System;
using SpanDex;
using Bat1.Utils;

namespace Bat1.Config
{
    /// <summary>
    /// Settings block layout for firmware 7.3 and 7.4. Weighing is a Weighing74 with plain low and
    /// high sorting limits, and there are no categories or fleshing scores.
    /// </summary>
    public partial class Config74 : ConfigBase
    {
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
                    Units = Syvilin.Bat.Common.Units.WeightUnits.kg,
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
