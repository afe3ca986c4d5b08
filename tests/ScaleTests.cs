/*
 * Runs Bat1Device against a SimulatedScale whose memory the tests can read and write directly,
 * covering connection, clock, raw memory, configuration, files and groups, estimation, crash
 * records, offline parsing of a memory image and corrupted data. Many tests first save a known set
 * of files and a group through one Bat1Device, then load them through a new instance to prove they
 * reached the scale. Some tests change scale.Memory behind the device to build corrupted cases.
 * Dispose frees the device, unplugs the scale and resets the shared packet size.
 */
using System;
using System.Buffers.Binary;
using System.Linq;
using System.Resources;
using Bat1;
using Bat1.Config;
using Bat1.Connection;
using Bat1.Exceptions;
using FTD2XX_NET;
using SimulatedDevices;
using Syvilin.Bat.Common;
using Syvilin.Bat.Common.Units;
using Xunit;

namespace Tests
{
    public sealed class ScaleTests : IDisposable
    {
        private readonly SimulatedScale scale = new SimulatedScale();
        private readonly Bat1Device device;

        public ScaleTests()
        {
            FTDI.PlugIn(scale);
            // The scale is plugged in before the device is built, so every test starts with a
            // connected scale.
            device = new Bat1Device(new PacketAdapter());
        }

        public void Dispose()
        {
            device.Dispose();
            FTDI.Unplug(scale);
            // Constants.UsbMaxData is static, so it is set back to 1024 after each test; otherwise
            // a change made in one test would carry into the next.
            Constants.UsbMaxData = 1024;
        }

        [Fact]
        public void ConnectsAndAsks()
        {
            Assert.True(device.Check());
            Assert.True(device.GetDeviceVersion(out var version));
            Assert.Equal(new Version(8, 0), version);
            Assert.True(device.DeviceIsOn(out var on) && on);

            // With the scale gone, a freshly built device must fail Check.
            FTDI.Unplug(scale);
            using var none = new Bat1Device(new PacketAdapter());
            Assert.False(none.Check());
        }

        [Fact]
        public void ClockKeepsTheTimeSet()
        {
            var time = new DateTime(2024, 2, 29, 23, 59, 30);
            Assert.True(device.SetTime(time));
            Assert.True(device.GetTime(out var read));
            // One second of leeway is allowed because the clock may tick between SetTime and
            // GetTime.
            Assert.InRange(read, time, time.AddSeconds(1));
        }

        [Fact]
        public void MemoryWrittenReadsBack()
        {
            // Byte i is i * 7 cut to a byte; since 7 is odd, any 256 consecutive bytes all differ,
            // so a chunk placed at the wrong offset fails the comparison.
            var data = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
            Assert.True(device.WriteEeprom(0x100, data, data.Length));
            Assert.True(device.ReadEeprom(0x100, out var read, data.Length));
            Assert.Equal(data, read);
        }

        [Fact]
        public void LoadConfigurationShowsTheScaleSettings()
        {
            Assert.True(device.LoadConfiguration());
            Assert.Equal("SCALE 1", device.GetScaleName());
            Assert.Equal(new Version(8, 0, 5), device.GetFirmwareVersion());
            Assert.Equal(WeightUnits.kg, device.GetWeighingUnits());
            Assert.Equal(WeighingCapacity.One, device.GetWeighingCapacity());
            Assert.Equal(30000u, device.GetWeighingRange());
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            Assert.True(device.LoadConfiguration());
            // These setters change the loaded configuration, SaveDevice writes it, and the new
            // instance below reads it back from the scale.
            device.SetScaleName("BARN 2");
            device.SetWeighingUnits(WeightUnits.g);
            device.SetWeighingCapacity(WeighingCapacity.Two);
            device.SetLowLimit(1500);
            device.SetCategoryName(1, "LIGHT BIRDS 123");
            device.SetFleshingScoreName(2, "FLESHING SCORE2");
            Assert.True(device.SaveDevice());

            using var again = new Bat1Device(new PacketAdapter());
            Assert.True(again.LoadConfiguration());
            Assert.Equal("BARN 2", again.GetScaleName());
            Assert.Equal(WeightUnits.g, again.GetWeighingUnits());
            Assert.Equal(WeighingCapacity.Two, again.GetWeighingCapacity());
            Assert.Equal(1500, again.GetLowLimit());
            // Both names are 15 characters long and must come back whole.
            Assert.Equal("LIGHT BIRDS 123", again.GetCategoryName(1));
            Assert.Equal("FLESHING SCORE2", again.GetFleshingScoreName(2));

            var block = scale.Memory.AsSpan(SimulatedScale.ConfigurationAddress, SimulatedScale.ConfigurationSize);
            // The configuration block ends in a 16-bit checksum: every byte except the last two is
            // added into a ushort that wraps on overflow, and the complement of that sum is stored
            // little-endian in the last two bytes.
            ushort sum = 0;
            foreach (var b in block[..^2])
                sum += b;
            Assert.Equal((ushort)~sum, BinaryPrimitives.ReadUInt16LittleEndian(block[^2..]));
        }

        /// <summary>
        /// Two files of three and two samples, the second one current and in a group.
        /// </summary>
        private void SaveTwoFilesAndAGroup()
        {
            // Loading first gives the device the scale's current state to add the new files to.
            Assert.True(device.LoadDevice(true));
            for (var file = 0; file < 2; file++)
            {
                // FileCreate must return the new file's index, 0 and then 1.
                Assert.Equal(file, device.FileCreate());
                device.SetFileName(file, "HOUSE " + file);
                device.SetFileNote(file, "NOTE " + file);
                // File 0 gets three samples weighing 0, 1 and 2, and file 1 gets two weighing 1000
                // and 1001; each is flagged Category with its sample index as Index.
                device.FileAllocSamples(file, 3 - file);
                for (var sample = 0; sample < 3 - file; sample++)
                {
                    device.SetSampleWeight(file, sample, 1000 * file + sample);
                    device.SetSampleTimestamp(file, sample, new DateTime(2026, 12, 13, 8, 0, sample));
                    device.SetSampleFlag(file, sample, new SampleDesignation { Flag = SampleFlag.Category, Index = sample });
                }
            }
            // The group created here is group 0, which the next two calls rely on, and it holds
            // only file 1.
            device.SetGroupName(device.GroupCreate(), "FLOCK");
            device.SetGroupNote(0, "");
            device.AddGroupFile(0, 1);
            device.SetCurrentFile(1);
            Assert.True(device.SaveDevice());
        }

        private static void AssertTwoFilesAndAGroup(Bat1Device loaded)
        {
            Assert.Equal(new[] { "HOUSE 0", "HOUSE 1" }, new[] { loaded.GetFileName(0), loaded.GetFileName(1) });
            Assert.Equal("NOTE 1", loaded.GetFileNote(1));
            Assert.Equal(2, loaded.GetFileSamplesCount(1));
            // Sample 1 of file 1 was given 1000 * 1 + 1 = 1001.
            Assert.Equal(1001, loaded.GetSampleWeight(1, 1));
            Assert.Equal(new DateTime(2026, 12, 13, 8, 0, 2), loaded.GetSampleTimestamp(0, 2));
            Assert.Equal(2, loaded.GetSampleFlag(0, 2).Index);
            Assert.True(loaded.IsCurrentFile(1));
            Assert.False(loaded.IsCurrentFile(0));
            Assert.Equal("FLOCK", loaded.GetGroupName(0));
            Assert.Equal(1, loaded.GetGroupFilesCount(0));
            Assert.Equal(1, loaded.GetGroupFile(0, 0));
        }

        [Fact]
        public void SavedFilesLoadBack()
        {
            SaveTwoFilesAndAGroup();

            using var again = new Bat1Device(new PacketAdapter());
            Assert.True(again.LoadDevice(true));
            Assert.Equal(2, again.GetFilesCount());
            AssertTwoFilesAndAGroup(again);

            // LoadDevice(false) still reads the file names but no samples, so file 0 counts 0
            // samples instead of 3.
            Assert.True(again.LoadDevice(false));
            Assert.Equal(2, again.GetFilesCount());
            Assert.Equal("HOUSE 1", again.GetFileName(1));
            Assert.Equal(0, again.GetFileSamplesCount(0));
        }

        [Fact]
        public void ClearedGroupIsSavedWithoutItsFiles()
        {
            SaveTwoFilesAndAGroup();
            // Only the group's file list is cleared; the group itself stays and has zero files
            // after saving and loading.
            device.GroupClearFiles(0);
            Assert.True(device.SaveDevice());

            using var again = new Bat1Device(new PacketAdapter());
            Assert.True(again.LoadDevice(true));
            Assert.Equal(0, again.GetGroupFilesCount(0));
        }

        [Fact]
        public void PoundSamplesAreHeldInGramsAndSavedBackInPounds()
        {
            SaveTwoFilesAndAGroup();
            // A separate instance switches the scale to pounds and saves that setting.
            using (var setup = new Bat1Device(new PacketAdapter()))
            {
                Assert.True(setup.LoadConfiguration());
                setup.SetWeighingUnits(WeightUnits.lb);
                Assert.True(setup.SaveDevice());
            }

            // In pounds the stored 1001 reads as 1.001 lb and is held in grams: 1.001 * 453.59237
            // = 454.04596237, checked to six decimals.
            Assert.True(device.LoadDevice(true));
            Assert.Equal(1.001 * 453.59237, device.GetSampleWeight(1, 1), 6);
            // Saving again has to convert the weights back to pounds, or the reload below would no
            // longer give the same grams.
            device.SetFileNote(1, "SAVED AGAIN");
            Assert.True(device.SaveDevice());

            using var again = new Bat1Device(new PacketAdapter());
            Assert.True(again.LoadDevice(true));
            Assert.Equal(1.001 * 453.59237, again.GetSampleWeight(1, 1), 6);
        }

        [Fact]
        public void EstimationFromScaleMatchesEstimationFromMemory()
        {
            SaveTwoFilesAndAGroup();
            var fromScale = 0;
            var fromMemory = 0;
            // fromScale is read from the scale, while fromMemory is worked out from the loaded
            // data; both values are returned through ref.
            Assert.True(device.LoadEstimation(ref fromScale));
            device.SaveEstimation(ref fromMemory);
            // This is integer arithmetic: (1336 + 45) * 1000 = 1381000, and dividing by 105728
            // gives 13 with the remainder dropped.
            Assert.Equal((2 * 668 + 5 * 9) * 1000 / 105728, fromScale);
            Assert.Equal(fromMemory, fromScale);
        }

        [Fact]
        public void CrashInfoReadsItsRecords()
        {
            // The crash fields are written little-endian at offsets 0, 4, 8, 10, 12 and 16 from
            // 0x3094 + 24, where LoadCrashInfo reads them.
            var memory = scale.Memory.AsSpan(0x3094 + 24);
            BinaryPrimitives.WriteUInt32LittleEndian(memory, 86400);
            BinaryPrimitives.WriteUInt32LittleEndian(memory[4..], 0x1234);
            BinaryPrimitives.WriteUInt16LittleEndian(memory[8..], 3);
            BinaryPrimitives.WriteUInt16LittleEndian(memory[10..], 7);
            BinaryPrimitives.WriteUInt32LittleEndian(memory[12..], 60);
            BinaryPrimitives.WriteUInt32LittleEndian(memory[16..], 9);

            Assert.True(device.LoadCrashInfo());
            // 86400 seconds is exactly one day after the timestamp base, and the 60 seconds below
            // is one minute after it.
            Assert.Equal(new DateTime(2000, 1, 2), device.GetExceptionTimestamp());
            Assert.Equal(0x1234u, device.GetExceptionAddress());
            Assert.Equal(3, device.GetExceptionType());
            Assert.Equal(7, device.GetExceptionStatus());
            Assert.Equal(new DateTime(2000, 1, 1, 0, 1, 0), device.GetWatchDogTimestamp());
            Assert.Equal(9u, device.GetWatchDogStatus());
        }

        [Fact]
        public void MemoryImageShowsTheSavedFiles()
        {
            SaveTwoFilesAndAGroup();
            // The whole memory is read in one call so that it can be parsed offline.
            Assert.True(device.ReadEeprom(0, out var image, device.GetEepromSize()));

            using var offline = new Bat1Device(new PacketAdapter());
            // DeviceByEeprom parses the image without talking to the scale and must yield the same
            // files and group as LoadDevice.
            Assert.True(offline.DeviceByEeprom(image));
            Assert.Equal(2, offline.GetFilesCount());
            Assert.Equal(3, offline.GetFileSamplesCount(0));
            AssertTwoFilesAndAGroup(offline);
        }

        [Fact]
        public void CommandsAreAcknowledgedAndFormatClearsFiles()
        {
            SaveTwoFilesAndAGroup();
            // Each command only needs to be acknowledged; the effect of the format is checked by
            // loading afterwards.
            Assert.True(device.DevicePowerOff());
            Assert.True(device.ReloadConfiguration());
            Assert.True(device.EnterToIsp(1000));
            Assert.True(device.FormatFilesystem());
            Assert.True(device.LoadDevice(true));
            Assert.Equal(0, device.GetFilesCount());
            Assert.Equal(0, device.GetGroupsCount());
        }

        [Fact]
        public void SlowerSpeedReadsInSmallerPackets()
        {
            ((PacketAdapter)device.Adapter).DowngradeCommunicationSpeed();
            // After the downgrade one read carries at most 128 bytes, so reading 300 bytes takes
            // 128 + 128 + 44.
            Assert.Equal(128, device.Adapter.MaxReadDataSize);
            Assert.True(device.ReadEeprom(SimulatedScale.ConfigurationAddress, out var read, 300));
            Assert.Equal(scale.Memory.AsSpan(SimulatedScale.ConfigurationAddress, 300).ToArray(), read);
        }

        [Fact]
        public void UnsupportedFirmwareIsRefused()
        {
            // The byte after the configuration start is read as the firmware major version, so 9
            // gives version 9.0, which is refused.
            scale.Memory[SimulatedScale.ConfigurationAddress + 1] = 9;
            // The expected message comes from the same resource string that the device formats
            // with the version.
            var text = new ResourceManager("Bat1.Properties.Resources", typeof(Bat1Device).Assembly).GetString("FwNotSupported");
            var error = Assert.Throws<NotSupportedException>(() => device.LoadConfiguration());
            Assert.Equal(string.Format(text, new Version(9, 0)), error.Message);
        }

        [Fact]
        public void MemoryImageWithBrokenFileSizeIsRefused()
        {
            SaveTwoFilesAndAGroup();
            // The byte changed next sits at 12480 + 8 + 796 + 36 = 13320, and raising it by one
            // leaves the first file's recorded size wrong.
            Assert.True(device.ReadEeprom(0, out var image, device.GetEepromSize()));
            // The size of the first directory record, handle 1.
            image[12480 + 8 + 199 * 4 + 36] += 1;

            using var offline = new Bat1Device(new PacketAdapter());
            // In an offline image a wrong size makes DeviceByEeprom throw rather than skip the
            // file.
            Assert.Throws<CorruptedFilesystemException>(() => offline.DeviceByEeprom(image));
        }

        [Fact]
        public void GroupOfWrongSizeIsLeftOut()
        {
            SaveTwoFilesAndAGroup();
            // The group is the third file created, handle 3.
            scale.Memory[12480 + 8 + 199 * 4 + 2 * 44 + 36] = 24;

            // The byte written above is at 13408, 2 * 44 bytes past the one changed in the
            // previous test; with 24 there, LoadDevice still succeeds and keeps both files but
            // leaves out the group, unlike the offline parse, which throws.
            Assert.True(device.LoadDevice(true));
            Assert.Equal(2, device.GetFilesCount());
            Assert.Equal(0, device.GetGroupsCount());
        }
    }
}
