/*
 * Holds fixed lookup tables that turn a Country into a display language and a date/time style.
 * Each Country maps to a LocaleSettings holding a Language and a LocaleType. That LocaleType is
 * then looked up in a second table to get a LocaleData with the date order, two date separators,
 * the 12/24 hour format, the DST rule, the code page and the time separator. Both tables are built
 * once by static field initializers and handed out as the same live dictionaries, so
 * LocaleSettings.Settings and every caller of GetLocales share the very same LocaleData objects.
 */
using Bat1.Config;

namespace Bat1
{
    public static class CountryTable //static, no initialization needed
    {
        /// <summary>
        /// Keys of the Locales table; each of the 16 named members has exactly one entry there.
        /// Default is 0, so a LocaleSettings whose LocaleType was never set resolves to the Default
        /// entry.
        /// </summary>
        public enum LocaleType
        {
            Default = 0,
            DMY_DD_24_C_NO,
            DMY_SS_24_C_NO,
            DMY_HH_24_C_NO,
            DMY_DD_24_C_EU,
            DMY_SS_24_C_EU,
            DMY_HH_24_C_EU,
            YMD_DD_24_C_EU,
            YMD_HH_24_C_EU,
            DMY_SS_12_C_NO,
            YMD_HH_24_C_NO,
            MDY_SS_12_C_NO,
            /// <summary>
            /// Japan carries the same data as DMY_DD_24_C_NO: DDMMYYYY with '.' and '.', 24 hour
            /// time and DST off.
            /// </summary>
            Japan,
            MMDY_U_24_C_NO,
            DMMY_U_12_C_NO,
            US,
        }

        /// <summary>
        /// Maps each LocaleType to its formatting data, with the two separators stored in order as
        /// DateSeparator1 and DateSeparator2. They differ only in MMDY_U_24_C_NO and US, which
        /// store ' ' then ','. No entry passes a code page or time separator, so every entry gets
        /// CodePage.Latin and ':' from Init's defaults. Default and DMY_SS_24_C_NO hold equal
        /// values but are distinct objects. Each pair is added through Add, so a repeated key
        /// throws during type initialization, and CountryTable then fails on every later use.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<LocaleType, LocaleData> Locales = new System.Collections.Generic.Dictionary<LocaleType, LocaleData>
        {
            {LocaleType.Default, LocaleData.Init(DateFormat.DDMMYYYY,'/', '/', TimeFormat.Long24, DstType.Off)},
            {LocaleType.DMY_DD_24_C_NO, LocaleData.Init(DateFormat.DDMMYYYY,'.', '.', TimeFormat.Long24, DstType.Off)},
            {LocaleType.DMY_SS_24_C_NO, LocaleData.Init(DateFormat.DDMMYYYY,'/', '/', TimeFormat.Long24, DstType.Off)},
            {LocaleType.DMY_HH_24_C_NO, LocaleData.Init(DateFormat.DDMMYYYY,'-', '-', TimeFormat.Long24, DstType.Off)},
            {LocaleType.DMY_DD_24_C_EU, LocaleData.Init(DateFormat.DDMMYYYY,'.', '.', TimeFormat.Long24, DstType.EU)},
            {LocaleType.DMY_SS_24_C_EU, LocaleData.Init(DateFormat.DDMMYYYY,'/', '/', TimeFormat.Long24, DstType.EU)},
            {LocaleType.DMY_HH_24_C_EU, LocaleData.Init(DateFormat.DDMMYYYY,'-', '-', TimeFormat.Long24, DstType.EU)},
            {LocaleType.YMD_DD_24_C_EU, LocaleData.Init(DateFormat.YYYYMMDD,'.', '.', TimeFormat.Long24, DstType.EU)},
            {LocaleType.YMD_HH_24_C_EU, LocaleData.Init(DateFormat.YYYYMMDD,'-', '-', TimeFormat.Long24, DstType.EU)},
            {LocaleType.DMY_SS_12_C_NO, LocaleData.Init(DateFormat.DDMMYYYY,'/', '/', TimeFormat.Short12, DstType.Off)},
            {LocaleType.YMD_HH_24_C_NO, LocaleData.Init(DateFormat.YYYYMMDD,'-', '-', TimeFormat.Long24, DstType.Off)},
            {LocaleType.MDY_SS_12_C_NO, LocaleData.Init(DateFormat.MMDDYYYY,'/', '/', TimeFormat.Short12, DstType.Off)},
            {LocaleType.Japan, LocaleData.Init(DateFormat.DDMMYYYY,'.', '.', TimeFormat.Long24, DstType.Off)},
            {LocaleType.MMDY_U_24_C_NO, LocaleData.Init(DateFormat.MMMDDYYYY,' ', ',', TimeFormat.Long24, DstType.Off)},
            {LocaleType.DMMY_U_12_C_NO, LocaleData.Init(DateFormat.DDMMMYYYY,' ', ' ', TimeFormat.Short12, DstType.Off)},
            {LocaleType.US, LocaleData.Init(DateFormat.MMMDDYYYY,' ', ',', TimeFormat.Short12, DstType.US)},
        };

        /// <summary>
        /// Maps each Country to its language and LocaleType; many countries share one LocaleType
        /// and so share one LocaleData object. Example: Country.USA gives Language.English and
        /// LocaleType.US, whose entry yields MMMDDYYYY, ' ' and ',', Short12 time and DstType.US. A
        /// Country member not listed here has no settings: the dictionary indexer throws
        /// KeyNotFoundException for it. Duplicate keys fail at type initialization just as in
        /// Locales.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<Country, LocaleSettings> CountryLocale = new System.Collections.Generic.Dictionary<Country, LocaleSettings>
            {
                { Country.Other, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.Default}},
                { Country.USA, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.US}},
                { Country.UK, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Spain, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Australia, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Italy, new LocaleSettings{ Language = Language.German, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Canada, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Russia, new LocaleSettings{ Language = Language.Russian, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Netherland, new LocaleSettings{ Language = Language.Dutch, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Mexico, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Brazil, new LocaleSettings{ Language = Language.Portuguese, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Germany, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.NZ, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Argentina, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.China, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.YMD_HH_24_C_NO}},
                { Country.Columbia, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.France, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.TheCzechRepublic, new LocaleSettings{ Language = Language.Czech, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Denmark, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Chile, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Belgium, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Turkey, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Finland, new LocaleSettings{ Language = Language.Finnish, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Thailand, new LocaleSettings{ Language = Language.French, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.NorthKorea, new LocaleSettings{ Language = Language.German, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.SouthKorea, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Hungary, new LocaleSettings{ Language = Language.Hungarian, LocaleType = LocaleType.YMD_DD_24_C_EU}},
                { Country.Cuba, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_HH_24_C_NO}},
                { Country.Iceland, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Iran, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Sweden, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Iraq, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Israel, new LocaleSettings{ Language = Language.Italian, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Japan, new LocaleSettings{ Language = Language.Japanese, LocaleType = LocaleType.Japan}},
                { Country.RSouthAfrica, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Jamaica, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Gabon, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Kenya, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.YMD_DD_24_C_EU}},
                { Country.Morocco, new LocaleSettings{ Language = Language.French, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Albania, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Algeria, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Libya, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Malawi, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Luxemburg, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Malaysia, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Bermuda, new LocaleSettings{ Language = Language.Dutch, LocaleType = LocaleType.DMY_HH_24_C_EU}},
                { Country.BosniaHerzegovina, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Estonia, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Ireland, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Ukraine, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Bulgaria, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.TheBahamas, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.LuminousArc, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.MMDY_U_24_C_NO}},
                { Country.Brachiosaurus, new LocaleSettings{ Language = Language.Polish, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.TheVatican, new LocaleSettings{ Language = Language.Portuguese, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Poland, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Romania, new LocaleSettings{ Language = Language.Russian, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Switzerland, new LocaleSettings{ Language = Language.Czech, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Latvia, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.YMD_HH_24_C_EU}},
                { Country.Norway, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMMY_U_12_C_NO}},
                { Country.Lithuania, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
                { Country.Spanish, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_EU}},
                { Country.Greece, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.YMD_HH_24_C_EU}},
                { Country.SaintKittsNevis, new LocaleSettings{ Language = Language.German, LocaleType = LocaleType.DMY_DD_24_C_EU}},
                { Country.Barbados, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Grenada, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.SaintLucia, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_SS_12_C_NO}},
                { Country.Turkmenistan, new LocaleSettings{ Language = Language.Turkish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Bulgaria2, new LocaleSettings{ Language = Language.Russian, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Austria, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_HH_24_C_EU}},
                { Country.Taiwan, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.US}},
                { Country.Parvilion, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.DMY_SS_24_C_NO}},
                { Country.Peru, new LocaleSettings{ Language = Language.Spanish, LocaleType = LocaleType.MDY_SS_12_C_NO}},
                { Country.Quebec, new LocaleSettings{ Language = Language.English, LocaleType = LocaleType.DMY_DD_24_C_NO}},
           };

        /// <summary>
        /// Returns the live table, not a copy. Because LocaleData has public setters, changing an
        /// entry through it changes what Settings returns for every LocaleSettings with that
        /// LocaleType.
        /// </summary>
        public static System.Collections.Generic.Dictionary<LocaleType, LocaleData> GetLocales()
        {
            return Locales;
        }

        /// <summary>
        /// Returns the live country table: adding, removing or replacing entries through it is seen
        /// by every later caller, and the LocaleSettings objects are shared the same way.
        /// </summary>
        public static System.Collections.Generic.Dictionary<Country, LocaleSettings> GetCountryLocale()
        {
            return CountryLocale;
        }
    }

    /// <summary>
    /// Formatting data for one LocaleType. The instances in CountryTable are shared by every
    /// country using that LocaleType, so a write to one property is seen by all of them.
    /// </summary>
    public class LocaleData
    {
        public CodePage CodePage { get; set; }
        public DateFormat DateFormat { get; set; }
        /// <summary>
        /// Kept as two values: most entries repeat one character, but the MMMDDYYYY entries store '
        /// ' then ','.
        /// </summary>
        public char DateSeparator1 { get; set; }
        public char DateSeparator2 { get; set; }
        public TimeFormat TimeFormat { get; set; }
        public char TimeSeparator { get; set; }
        public DstType DstType { get; set; }

        /// <summary>
        /// Defaults for Init's optional parameters; no table entry overrides them, so every
        /// LocaleData in CountryTable uses ':' and CodePage.Latin.
        /// </summary>
        private const char defaultTimeSeparator = ':';
        private const CodePage defaultCodePage = CodePage.Latin;

        /// <summary>
        /// Returns a new object on each call, so equal argument lists still give distinct
        /// instances. A different time separator can be given by name, or positionally only after a
        /// code page.
        /// </summary>
        internal static LocaleData Init(DateFormat dateFormat, char dateSeparator1, char dateSeparator2, TimeFormat timeFormat, DstType dstType, CodePage page= defaultCodePage, char timeSeparator = defaultTimeSeparator )
        {
            return new LocaleData
            {
                CodePage = page,
                DateFormat = dateFormat,
                DateSeparator1 = dateSeparator1,
                DateSeparator2 = dateSeparator2,
                TimeFormat = timeFormat,
                TimeSeparator = timeSeparator,
                DstType = dstType
            };
        }
    }

    /// <summary>
    /// Pairs a Language with a LocaleType and resolves the formatting data when it is read instead
    /// of storing it.
    /// </summary>
    public class LocaleSettings
    {
        public Language Language { get; set; }

        /// <summary>
        /// Needs to name one of the LocaleType members: a value cast from an integer outside 0–15
        /// has no Locales entry.
        /// </summary>
        public CountryTable.LocaleType LocaleType { get; set; }

        /// <summary>
        /// Looked up on every read, so it reflects later changes to LocaleType or to the Locales
        /// table. It returns the shared table instance and throws KeyNotFoundException when
        /// LocaleType has no entry. Example: DMY_SS_12_C_NO gives DDMMYYYY, '/' and '/', Short12
        /// and DstType.Off.
        /// </summary>
        public LocaleData Settings => CountryTable.GetLocales()[LocaleType];
    }
}
