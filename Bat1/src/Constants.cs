using System.Linq;
using Bat1.Config;
using Bat1.Filesystem;

namespace Bat1
{
    public static class Constants
    {
        public static readonly char[] PermittedInputLeters =
        {
            '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ',
            'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K', 'L', 'M', 'N', 'O', 'P', 'Q', 'R', 'S', 'T', 'U', 'V', 'W', 'X', 'Y', 'Z',
            '+', '-', '*', '/',
            '=', '!', '?', '.', ':', '%', '#', '&'
        };

        /// <summary>
        /// Old scales accept ';', ',' and '_' in addition to the base set.
        /// </summary>
        public static readonly char[] PermittedInputLetersOldScales = PermittedInputLeters.Concat(new[] { ';', ',', '_' }).ToArray();

        public const int NumberOfBirdsMax = 99;

        public const int WeighingSortingCategoryNameSize = 15;
        public const int WeighingSortingCategoriesCount = 16;
        public const int WeighingSortingDefaultCategory = 0;

        public const int FilterMax = 50;
        public const int StabilisationTimeMax = 50;
        public const int StabilisationRangeMax = 990;

        public const int PacketData = unchecked(-1); // -1 meaning: data frame

        /// <summary>
        /// Sent as the data word of the Format command.
        /// </summary>
        public const int UsbFormatMagic = 1520805210;

        /// <summary>
        /// Replies set this bit on the command code. Masking it off must give back the command that
        /// was sent.
        /// </summary>
        public const byte UsbCmdReply = 0x80;

        /// <summary>
        /// Largest payload of a data packet; PacketAdapter.DowngradeCommunicationSpeed lowers it for
        /// old scales.
        /// </summary>
        public static int UsbMaxData { get; set; } = 1024;

        /// <summary>
        /// A write packet carries a 4-byte command before its data.
        /// </summary>
        public static int UsbWriteSize => UsbMaxData - 4;

        public const int FileNameLength = 15;
        public const int FileNoteLength = 15;

        public const ushort FileClassDeleted = 0;
        public const ushort FileClassFirst = 1;
        public const ushort FileClassWildcard = 255;

        public const byte FileInvalid = 0;

        /// <summary>
        /// Names the memory image's file system layout under Operation's names.
        /// </summary>
        public const int DirectoriesLimit = FSConstants.FileDirectorySize;
        public const int BlockCount = FSConstants.FatSize;
        public const int BlockSize = FSConstants.FilesystemBlockSize;
        public const ushort FatEof = FSConstants.FatEof;
        public const ushort FatFree = FSConstants.FatFree;
        public const char DeletedRec = FSConstants.FileDirectoryDeletedFlag;
        /// <summary>
        /// No handle: ends the packed directory dictionary.
        /// </summary>
        public const byte DirNone = FileInvalid;
        /// <summary>
        /// Any class, when counting and walking the directory.
        /// </summary>
        public const ushort ClassNone = FileClassWildcard;
        /// <summary>
        /// The block number past the end of a chain; blocks count from 1.
        /// </summary>
        public const ushort BlockEoImage = FSConstants.FatInvalidIndex;
        public const int SpareSize = 256;

        // [Inno->Pascal] ScaleDevice: TBeepOne
        public const int BeepSingleToneCount = 8;
        // [Inno->Pascal] ScaleDevice: TBeep
        public const int BeepPatternCount = 4;
        // [Inno->Pascal] ScaleDevice: TBeepCombination
        public const int BeepToneCount = 12;

        /// <summary>Name of the scale.</summary>
        public const string Bat1ScaleName = "SCALE 1";
        /// <summary>Act as a missing value and as a command to delete file.</summary>
        public const string Bat1DefaultFile = "FILE000";

        public const int PasswordLength = 4;

        /// <summary>
        /// This uses the same encoding GetDeviceVersion decodes: 0x0704 is 7.4 and 0x0800 is 8.0.
        /// </summary>
        public const ushort Bat1FirmwareVersion74 = 0x0704;
        public const byte Bat1FirmwareBuild74 = 0;
        public const ushort Bat1FirmwareVersion80 = 0x0800;
        public const byte Bat1FirmwareBuild80 = 1;
        public const byte Bat1HardwareVersion84 = 0x84;

        /// <summary>[Inno->Pascal]</summary>
        public const byte VolumeMax = 9;

        public const byte BacklightMaximum = 9;

        public const byte ContrastMaximum = 64;
        public const byte ContrastDefault = 32;

        /// <summary>[Inno->Pascal]</summary>
        public const ushort BacklightDurationMaximum = 99;
        /// <summary>[Inno->Pascal]</summary>
        public const ushort BacklightDurationDefault = 20;

        /// <summary>[Inno->Pascal]  3-digit printer supports upto 99 bits - same as 2-digit printer</summary>
        public const int PaperWidthMaximum = 99;

        /// <summary>[Inno->Pascal]  Bat1 Only</summary>
        public const int PowerOffTimeoutMaximum = 99 * 60;

        public const int ScaleNameLength = 15;
        public const Country Bat1Country = Country.International;
        public const Language Bat1Language = Language.English;
        public const ushort UnitsCommonMaxDivision = 100; // 1/100 is the maximum for all three range unites kg, lb and g - see setup.scaling menu
        public const int UnitsCommonDivision = 1;

        public const uint UnitsKilogramRange = 30000; // = $30 - same as g when converting values
        public const uint UnitsKilogramExtendedRange = 50000; // = $50
        public const byte UnitsKilogramDecimals = 3;

        public const uint UnitsGramRange = 30000; // = $30 - same as kg when converting values
        public const uint UnitsGramExtendedRange = 50000; // = $50
        public const byte UnitsGramDecimals = 0;

        public const uint UnitsPoundRange = 60000; // = $60 - 2x kg - poundRange = round (30000 * 2.04624); using default fKgRate
        public const uint UnitsPoundExtendedRange = 99999; // ~ $30 - 2x (2m 1d 3l g/kg)
        public const byte UnitsPoundDecimals = 3;

        public const byte SavingFilter = 10;
        public const byte SavingStabilisation = 5;
        public const ushort SavingRange = 10;
        public const int SavingMinimumKilograms = 100;
        public const int SavingMinimumGrams = 100;
        public const int SavingMinimumPounds = 200;

        public const ushort NumberOfBirdsDefault = 1;
        public const ushort KeyboardTimeout = 180;
        public const ushort PowerOffTimeout = 900;
        public const byte PrinterPaperWidth = 32;
        public const ushort PrinterSpeed = 9600;

        public const byte HistogramRange = 30;
        public const int HistogramStep = 10;

        public const int AccuLoggerSize = 508;

        public const int LogoWidth = 0xF0;
        public const int LogoHeight = 0xA0;
        public const int LogoPlanes = 2;
        /// <summary>
        /// This is 2 * 160 / 16 = 20.
        /// </summary>
        public const int LogoRows = 2 * LogoHeight / 16;
        /// <summary>
        /// This is 160 * (240 / 8) = 4800.
        /// </summary>
        public const int LogoSize = LogoHeight * (LogoWidth / 8);

        public const int EepromPageSize = 0x100;
        /// <summary>
        /// This is 131072 bytes, or 512 pages of EepromPageSize.
        /// </summary>
        public const int EepromSize = 0x20000;

        /// <summary>
        /// A new array is returned on every call, so callers may modify it. Its length equals
        /// PasswordLength.
        /// </summary>
        public static byte[] GetBat1DefaultPassword()
        {
            return new byte[] { 0x00, 0x00, 0x00, 0x00 };
        }
    }
}
