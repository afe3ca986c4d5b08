/*
 * Tests a Bat1Device's configuration and conversion rules through a PacketAdapter, with no
 * simulated scale plugged in. Each test starts from the defaults that NewDevice loads into the
 * device. Tests that need the older format first call Load74, which swaps in a 7.4 configuration
 * by handing the device an EEPROM image. The remaining tests check the library's static helpers:
 * the country table, timestamp encoding and the sample designation byte.
 */
using System;
using System.Linq;
using System.Resources;
using System.Text;
using Bat1;
using Bat1.Config;
using Bat1.Connection;
using Bat1.Utils;
using Syvilin.Bat.Common;
using Syvilin.Bat.Common.Units;
using Xunit;

namespace Tests
{
    public sealed class Bat1DeviceOfflineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance of this class for every test, so each test gets its own
        /// device, and Dispose releases it afterwards.
        /// </summary>
        private readonly Bat1Device device = new Bat1Device(new PacketAdapter());

        /// <summary>
        /// The 8.0 defaults loaded here are what the first test asserts and what the limit and
        /// category tests start from.
        /// </summary>
        public Bat1DeviceOfflineTests() => device.NewDevice();

        public void Dispose() => device.Dispose();

        /// <summary>
        /// A 7.4.7 block on hardware 8.4: name with the old scales' '_', range 30000 kg,
        /// 99 birds, sorting limits 1000 and 2000; everything else zero.
        /// </summary>
        private static byte[] Block74()
        {
            // Layout used below: firmware bytes at 0 to 2, hardware at 3, name at 4, range at 36,
            // birds at 78, sorting limits at 84 and 88. BitConverter writes in the machine's byte
            // order, which is little endian on the usual platforms.
            var block = new byte[116];
            // Parse74BlockAndThe74Defaults reads these four bytes back as firmware 7.4.7 and
            // hardware 8.4.
            new byte[] { 0x04, 0x07, 7, 0x84 }.CopyTo(block, 0);
            // The '_' is what PasswordAndScaleNameRules relies on: the 8.0 name check rejects it,
            // but a loaded 7.4 name may keep it.
            Encoding.ASCII.GetBytes("OLD_SCALE").CopyTo(block, 4);
            BitConverter.GetBytes(30000u).CopyTo(block, 36);
            block[78] = 99;
            BitConverter.GetBytes(1000).CopyTo(block, 84);
            BitConverter.GetBytes(2000).CopyTo(block, 88);
            return block;
        }

        /// <summary>Loads the 7.4 block through an EEPROM image; the configuration sits at 0x2D90.</summary>
        private void Load74()
        {
            // The image is sized by the device, so the block placed at 0x2D90 always fits, and
            // every other byte stays zero.
            var eeprom = new byte[device.GetEepromSize()];
            Block74().CopyTo(eeprom, 0x2D90);
            device.DeviceByEeprom(eeprom);
            // This guards the callers: if the image were parsed as another configuration type,
            // their NotSupportedException checks would be testing the wrong class.
            Assert.IsType<Config74>(device.Config);
        }

        /// <summary>
        /// Messages come from the library's own resources, so the assertions keep matching if that
        /// text changes.
        /// </summary>
        private static string Text(string name) =>
            new ResourceManager("Bat1.Properties.Resources", typeof(Bat1Device).Assembly).GetString(name);

        [Fact]
        public void NewDeviceHoldsThe80DefaultsAndOneCurrentFile()
        {
            Assert.IsType<Config80>(device.Config);
            Assert.Equal(new Version(8, 0, 5), device.GetFirmwareVersion());
            Assert.Equal("SCALE 1", device.GetScaleName());
            Assert.Equal((WeightUnits.kg, 30000u), (device.GetWeighingUnits(), device.GetWeighingRange()));
            Assert.Equal((1000, 2000), (device.GetLowLimit(), device.GetHighLimit()));
            Assert.Equal(1, device.GetFilesCount());
            Assert.Equal("FILE000", device.GetFileName(0));
            Assert.True(device.IsCurrentFile(0));

            var promile = -1;
            device.SaveEstimation(ref promile);
            // 668 * 1000 / 105728 is 668000 / 105728, which integer division truncates to 6.
            // Starting from -1 shows that SaveEstimation actually wrote the value.
            Assert.Equal(668 * 1000 / 105728, promile);
        }

        [Fact]
        public void Parse74BlockAndThe74Defaults()
        {
            // Parse picks the configuration type from the block's bytes alone.
            var parsed = Assert.IsType<Config74>(ConfigBase.Parse(Block74()));
            Assert.Equal((new Version(7, 4, 7), new Version(8, 4)), (parsed.FirmwareVersion, parsed.HardwareVersion));
            Assert.Equal("OLD_SCALE", parsed.ScaleName);
            var weighing = Assert.IsType<Weighing74>(parsed.Weighing);
            Assert.Equal(99, weighing.NumberOfBirds);
            Assert.Equal((1000, 2000), (weighing.Sorting.LowLimit, weighing.Sorting.HighLimit));

            var defaults = Config74.CreateDefaultConfig();
            Assert.Equal(new Version(7, 4, 7), defaults.FirmwareVersion);
            Assert.Equal("SCALE 1", defaults.ScaleName);
            Assert.Equal((WeightUnits.kg, 30000u), (defaults.UnitsInfo.Units, defaults.UnitsInfo.Range));
            var defaultWeighing = Assert.IsType<Weighing74>(defaults.Weighing);
            Assert.Equal((1000, 2000), (defaultWeighing.Sorting.LowLimit, defaultWeighing.Sorting.HighLimit));
        }

        [Fact]
        public void CountryTableResolvesEveryCountryAndTheDefaultOne()
        {
            var table = CountryTable.GetCountryLocale();
            foreach (var (country, locale) in table)
            {
                // The country is passed as the failure message, so a failing entry names itself.
                Assert.True(Enum.IsDefined(locale.Language), country.ToString());
                Assert.NotNull(locale.Settings);
            }

            Assert.Equal(Country.International, device.GetCountry());
            var international = table[device.GetCountry()];
            Assert.Equal(Language.English, international.Language);
            Assert.Equal(DateFormat.DDMMYYYY, international.Settings.DateFormat);
            Assert.Equal((Language.Japanese, CountryTable.LocaleType.Japan),
                (table[Country.Japan].Language, table[Country.Japan].LocaleType));
            Assert.Equal(CountryTable.LocaleType.US, table[Country.USA].LocaleType);
        }

        [Fact]
        public void PasswordAndScaleNameRules()
        {
            // Assert.Throws wants the exact type, so these two lines pin the device method to
            // ArgumentOutOfRangeException and the config method to ArgumentException.
            Assert.Throws<ArgumentOutOfRangeException>(() => device.SetPassword(new byte[3]));
            Assert.Throws<ArgumentException>(() => device.Config.SetPassword(new byte[5]));

            // StartsWith leaves room for anything ArgumentException adds after the message, such
            // as a parameter name.
            Assert.StartsWith(Text("ScaleNameEmpty"), Assert.Throws<ArgumentException>(() => device.SetScaleName("")).Message);
            // Sixteen characters is enough to be rejected as too long.
            Assert.StartsWith(Text("ScaleNameTooLong"),
                Assert.Throws<ArgumentException>(() => device.SetScaleName(new string('A', 16))).Message);
            Assert.StartsWith(Text("InvalidCharacters"),
                Assert.Throws<ArgumentException>(() => device.SetScaleName("A_B")).Message);

            // After loading 7.4, the same setter accepts ';', ',' and '_'.
            Load74();
            device.SetScaleName("A;B,C_D");
            Assert.Equal("A;B,C_D", device.GetScaleName());
        }

        [Fact]
        public void Config74RefusesCategoriesAndFleshingScores()
        {
            Load74();
            Assert.Throws<NotSupportedException>(() => device.GetCategoryName(0));
            Assert.Throws<NotSupportedException>(() => device.SetCategoryLowLimit(0, 10));
            Assert.Throws<NotSupportedException>(() => device.DeleteAllCategories());
            Assert.Throws<NotSupportedException>(() => device.GetFleshingScoreName(0));
            Assert.Throws<NotSupportedException>(() => device.DeleteAllFleshingScores());
        }

        [Fact]
        public void LimitOutsideTheRangeThrowsAndLeavesTheConfigClean()
        {
            // With the default range of 30000, both -1 and 30001 fall outside it.
            Assert.Throws<ArgumentOutOfRangeException>(() => device.SetLowLimit(-1));
            Assert.Throws<ArgumentOutOfRangeException>(() => device.SetHighLimit(30001));
            Assert.Throws<ArgumentOutOfRangeException>(() => device.SetCategoryHighLimit(0, 30001));
            // A failed setter must neither mark the config dirty nor change the limits, which stay
            // at the 1000 and 2000 defaults.
            Assert.False(device.IsConfigDirty);
            Assert.Equal((1000, 2000), (device.GetLowLimit(), device.GetHighLimit()));

            // The range itself is accepted as a limit, and this first accepted change is what sets
            // IsConfigDirty.
            device.SetHighLimit(30000);
            Assert.True(device.IsConfigDirty);
        }

        [Fact]
        public void DeleteAllKeepsCategoryZeroAndClearsEveryFleshingScore()
        {
            // Category 1 is changed first so that DeleteAllCategories has something to clear.
            device.SetCategoryName(1, "BIG");
            device.SetCategoryHighLimit(1, 500);
            device.DeleteAllCategories();
            // Category 0 survives the delete as "DEFAULT" with limits 0 and 1, while indexes 1 to
            // 15 are emptied.
            Assert.Equal(("DEFAULT", 0, 1), (device.GetCategoryName(0), device.GetCategoryLowLimit(0), device.GetCategoryHighLimit(0)));
            Assert.All(Enumerable.Range(1, 15), i =>
                Assert.Equal((string.Empty, 0, 0), (device.GetCategoryName(i), device.GetCategoryLowLimit(i), device.GetCategoryHighLimit(i))));

            device.DeleteAllFleshingScores();
            // Unlike categories, fleshing score 0 is cleared too, across all 16 indexes.
            Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(string.Empty, device.GetFleshingScoreName(i)));
        }

        [Theory]
        [InlineData(WeightUnits.kg, 30000u, 50000u)]
        [InlineData(WeightUnits.g, 30000u, 50000u)]
        [InlineData(WeightUnits.lb, 60000u, 99999u)]
        public void WeighingCapacityFollowsTheUnits(WeightUnits units, uint one, uint two)
        {
            // Units are set first because each capacity's range depends on them: kg and g give
            // 30000 or 50000, while lb gives 60000 or 99999.
            device.SetWeighingUnits(units);
            device.SetWeighingCapacity(WeighingCapacity.Two);
            Assert.Equal((two, WeighingCapacity.Two), (device.GetWeighingRange(), device.GetWeighingCapacity()));
            device.SetWeighingCapacity(WeighingCapacity.One);
            Assert.Equal((one, WeighingCapacity.One), (device.GetWeighingRange(), device.GetWeighingCapacity()));
        }

        [Fact]
        public void TimestampKeepsItsDateAcrossLeapDayAndYearEnd()
        {
            // 2000-01-01 is the timestamp zero point.
            Assert.Equal(0, new DateTime(2000, 1, 1).EncodeToTimestamp());
            var days = new[]
            {
                new DateTime(2023, 2, 28), new DateTime(2023, 3, 1), new DateTime(2023, 12, 31),
                new DateTime(2024, 1, 1), new DateTime(2024, 2, 28), new DateTime(2024, 2, 29), new DateTime(2024, 3, 1),
            };
            foreach (var day in days)
            {
                // A time two seconds before midnight checks that the time of day survives the
                // round trip on days around a month end, a year end and the 2024 leap day.
                var time = day.AddHours(23).AddMinutes(59).AddSeconds(58);
                Assert.Equal(time, time.EncodeToTimestamp().ConvertTimestamp());
                // Consecutive dates must differ by exactly 86400 seconds, even across 29 February.
                Assert.Equal(86400, day.AddDays(1).EncodeToTimestamp() - day.EncodeToTimestamp());
            }
        }

        [Fact]
        public void SampleDesignationMapsCategoryAndFleshingScoreWithTheirIndex()
        {
            // 0x83 reads as category 3, 0x4F as fleshing score 15, and 0xC2, which has both top
            // bits set, as fleshing score 2. 0x02 is Ok, with index -1.
            Assert.Equal((SampleFlag.Category, 3), Pair(((byte)0x83).MapTo()));
            Assert.Equal((SampleFlag.FleshingScore, 15), Pair(((byte)0x4F).MapTo()));
            Assert.Equal((SampleFlag.FleshingScore, 2), Pair(((byte)0xC2).MapTo()));
            Assert.Equal((SampleFlag.Ok, -1), Pair(((byte)0x02).MapTo()));

            // The reverse mapping gives 0x83 and 0x4F back for those two designations, so 0xC2 is
            // only checked in one direction.
            Assert.Equal(0x83, new SampleDesignation { Flag = SampleFlag.Category, Index = 3 }.MapFrom());
            Assert.Equal(0x4F, new SampleDesignation { Flag = SampleFlag.FleshingScore, Index = 15 }.MapFrom());
            Assert.Equal(0x02, new SampleDesignation { Flag = SampleFlag.Ok }.MapFrom());

            // Turns a designation into a tuple, so that flag and index are compared in one
            // assertion.
            static (SampleFlag, int) Pair(SampleDesignation d) => (d.Flag, d.Index);
        }
    }
}
