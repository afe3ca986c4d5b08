/*
 * Contract for reading and changing a scale's stored settings through paired getters and setters.
 * It covers identity (versions, name, password), regional formats and separators, weighing units
 * and capacity, sounds, display and backlight, printer link, timeouts, the default weighing
 * parameters, and the sorting categories and fleshing scores. Categories and fleshing scores are
 * addressed by a zero-based-style integer index. Their size, character and count limits are
 * exposed as separate queries, so that callers can check input before they set it.
 */
using System;
using Bat1.Config;
using Syvilin.Bat.Common;
using Syvilin.Bat.Common.Units;

namespace Bat1.Definition
{
    public interface IBat1Configuration
    {
        /// <summary>
        /// Versions come back as System.Version objects; there are no setters for them.
        /// </summary>
        Version GetFirmwareVersion();
        Version GetHardwareVersion();
        string GetScaleName();
        void SetScaleName(string name);
        /// <summary>
        /// Password state is separate: IsPasswordInUse reports whether one is set, ClearPassword
        /// removes it, and the value itself is a raw byte array.
        /// </summary>
        void ClearPassword();
        bool IsPasswordInUse();
        byte[] GetPassword();
        void SetPassword(byte[] password);
        Country GetCountry();
        void SetCountry(Country country);
        Language GetLanguage();
        void SetLanguage(Language language);
        CodePage GetCodePage();
        void SetCodePage(CodePage codePage);
        DateFormat GetDeviceDateFormat();
        void SetDeviceDateFormat(DateFormat format);       
        /// <summary>
        /// Dates use two separator characters and times use one, each set on its own.
        /// </summary>
        char GetDateSeparator1();
        void SetDateSeparator1(char separator);
        char GetDateSeparator2();
        void SetDateSeparator2(char separator);
        TimeFormat GetDeviceTimeFormat();
        void SetDeviceTimeFormat(TimeFormat format);
        char GetTimeSeparator();
        void SetTimeSeparator(char separator);
        DstType GetDaylightSavingType();
        void SetDaylightSavingType(DstType dstType);
        WeightUnits GetWeighingUnits();
        void SetWeighingUnits(WeightUnits units);
        WeighingCapacity GetWeighingCapacity();
        void SetWeighingCapacity(WeighingCapacity capacity);
        /// <summary>
        /// Range, decimals and maximum division are read-only. Division is the only one of these
        /// weighing-scale figures with a setter.
        /// </summary>
        uint GetWeighingRange();
        byte GetWeighingDecimals();
        ushort GetWeighingMaxDivision();
        int GetWeighingDivision();
        void SetWeighingDivision(int division);
        BeepTone GetToneDefault();
        void SetToneDefault(BeepTone tone);
        BeepTone GetToneLight();
        void SetToneLight(BeepTone tone);
        BeepTone GetToneOk();
        void SetToneOk(BeepTone tone);
        BeepTone GetToneHeavy();
        void SetToneHeavy(BeepTone tone);
        BeepTone GetToneKeyboard();
        void SetToneKeyboard(BeepTone tone);
        bool GetEnableSpecialSounds();
        void SetEnableSpecialSounds(bool enable);
        byte GetVolumeSaving();
        void SetVolumeSaving(byte volume);
        byte GetVolumeKeyboard();
        void SetVolumeKeyboard(byte volume);
        DisplayMode GetDisplayMode();
        void SetDisplayMode(DisplayMode mode);
        byte GetDisplayContrast();
        void SetDisplayContrast(byte contrast);
        BacklightMode GetBacklightMode();
        void SetBacklightMode(BacklightMode mode);
        byte GetBacklightIntensity();
        void SetBacklightIntensity(byte intensity);
        ushort GetBacklightDuration();
        void SetBacklightDuration(ushort duration);
        byte GetPrinterPaperWidth();
        void SetPrinterPaperWidth(byte width);
        ComPortSettings GetPrinterCommunicationFormat();
        void SetPrinterCommunicationFormat(ComPortSettings format);
        ushort GetPrinterCommunicationSpeed();
        void SetPrinterCommunicationSpeed(ushort speed);
        ushort GetKeyboardTimeout();
        void SetKeyboardTimeout(ushort timeout);
        ushort GetPowerOffTimeout();
        void SetPowerOffTimeout(ushort timeout);
        bool GetEnableFileParameters();
        void SetEnableFileParameters(bool enable);
        bool GetEnableMoreBirds();
        void SetEnableMoreBirds(bool enable);
        ushort GetNumberOfBirds();
        void SetNumberOfBirds(ushort numberOfBirds);
        SortingMode GetWeightSortingMode();
        void SetWeightSortingMode(SortingMode mode);
        SavingMode GetSavingMode();
        void SetSavingMode(SavingMode mode);
        byte GetFilter();
        void SetFilter(byte filter);
        byte GetStabilisationTime();
        void SetStabilisationTime(byte stabilisationTime);
        int GetMinimumWeight();
        void SetMinimumWeight(int weight);
        ushort GetStabilisationRange();
        void SetStabilisationRange(ushort range);
        int GetLowLimit();
        void SetLowLimit(int limit);
        int GetHighLimit();
        void SetHighLimit(int limit);
        /// <summary>
        /// The name length limit and allowed character set are given here; the interface itself
        /// does not say what happens if SetCategoryName gets a name outside them.
        /// </summary>
        int GetMaximumCategoryNameSize();
        char[] GetCategoryNamePermittedCharacters();
        int GetMaximumCategoriesCount();
        /// <summary>
        /// Each category has its own low and high limit, separate from the sorting-wide limits
        /// above.
        /// </summary>
        int GetCategoryLowLimit(int categoryIndex);
        void SetCategoryLowLimit(int categoryIndex, int lowLimit);
        int GetCategoryHighLimit(int categoryIndex);
        void SetCategoryHighLimit(int categoryIndex, int highLimit);
        string GetCategoryName(int categoryIndex);
        void SetCategoryName(int categoryIndex, string name);
        /// <summary>
        /// Clears every category at once; there is no single-category delete.
        /// </summary>
        void DeleteAllCategories();
        /// <summary>
        /// Fleshing scores carry only a name, unlike categories, which also have limits.
        /// </summary>
        int GetMaximumFleshingScoreNameSize();
        char[] GetFleshingScoreNamePermittedCharacters();
        int GetMaximumFleshingScoresCount();
        string GetFleshingScoreName(int fleshingScoreIndex);
        void SetFleshingScoreName(int fleshingScoreIndex, string name);
        void DeleteAllFleshingScores();
    }
}
