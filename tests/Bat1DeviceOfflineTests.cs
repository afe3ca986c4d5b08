using System;
using System.Text;
using Bat1;
using Bat1.Config;
using Bat1.Connection;
using Syvilin.Bat.Common;
using Syvilin.Bat.Common.Units;
using Xunit;

namespace Tests
{
    public sealed class Bat1DeviceOfflineTests : IDisposable
    {
        private readonly Bat1Device device = new Bat1Device(new PacketAdapter());

        public Bat1DeviceOfflineTests() => device.NewDevice();

        public void Dispose() => device.Dispose();

        /// <summary>
        /// A 7.4.7 block on hardware 8.4: name with the old scales' '_', range 30000 kg,
        /// 99 birds, sorting limits 1000 and 2000; everything else zero.
        /// </summary>
        private static byte[] Block74()
        {
            var block = new byte[116];
            new byte[] { 0x04, 0x07, 7, 0x84 }.CopyTo(block, 0);
            Encoding.ASCII.GetBytes("OLD_SCALE").CopyTo(block, 4);
            BitConverter.GetBytes(30000u).CopyTo(block, 36);
            block[78] = 99;
            BitConverter.GetBytes(1000).CopyTo(block, 84);
            BitConverter.GetBytes(2000).CopyTo(block, 88);
            return block;
        }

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
            Assert.Equal(668 * 1000 / 105728, promile);
        }

        [Fact]
        public void Parse74BlockAndThe74Defaults()
        {
            var parsed = Assert.IsType<Config74>(ConfigBase.Parse(Block74()));
            Assert.Equal((new Version(7, 4, 7), new Version(8, 4)), (parsed.FirmwareVersion, parsed.HardwareVersion));
            Assert.Equal("OLD_SCALE", parsed.ScaleName);
            var weighing = Assert.IsType<Weighing74>(parsed.Weighing);
            Assert.Equal(99, weighing.NumberOfBirds);
            Assert.Equal((1000, 2000), (weighing.Sorting.LowLimit, weighing.Sorting.HighLimit));

            var defaults = Config74.CreateDefaultConfig();
            Assert.Equal(new Version(7, 4, 7), defaults.FirmwareVersion);
            Assert.Equal("SCALE 1", defaults.ScaleName);
            Assert.Equal((WeightUnits.g, 30000u), (defaults.UnitsInfo.Units, defaults.UnitsInfo.Range));
            var defaultWeighing = Assert.IsType<Weighing74>(defaults.Weighing);
            Assert.Equal((1000, 2000), (defaultWeighing.Sorting.LowLimit, defaultWeighing.Sorting.HighLimit));
        }

        [Fact]
        public void CountryTableResolvesEveryCountryAndTheDefaultOne()
        {
            var table = CountryTable.GetCountryLocale();
            foreach (var (country, locale) in table)
            {
                Assert.True(Enum.IsDefined(locale.Language), country.ToString());
                Assert.NotNull(locale.Settings);
            }

            Assert.Equal(Country.International, device.GetCountry());
            var international = table[device.GetCountry()];
            Assert.Equal(Language.English, international.Language);
            Assert.Equal(DateFormat.DDMMYYYY, international.Settings.DateFormat);
            Assert.Equal((Language.Japanese, CountryTable.LocaleType.Japan),
                (table[Country.Japan].Language, table[Country.Japan].LocaleType));
        }
    }
}
