/*
 * Drives LpcFlash against a simulated LPC boot loader plugged into the FTDI layer, covering device
 * identification, flash write, read and compare, progress reporting, reset and the crystal and
 * baud check. The constructor plugs the simulated device in and selects it by description, and
 * Dispose closes the connection before unplugging it. The tests that touch flash call
 * GetDeviceInfo first. The last test checks ComUart.Locate on its own, with no device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bat1.Connection;
using FTD2XX_NET;
using SimulatedDevices;
using Syvilin.Bat1.Programmer.Core.LpcProcesor;
using Syvilin.Bat1.Programmer.Core.Uart;
using Syvilin.Bat1.Programmer.Core.Uart.Config;
using Xunit;

namespace Tests
{
    public sealed class LpcFlashTests : IDisposable
    {
        private const string Name = "LPC boot loader";
        /// <summary>
        /// This is the location id given to the simulated device, so the second lookup in the first
        /// test can find the device without its description.
        /// </summary>
        private const uint LocId = 0x1234;

        private readonly SimulatedLpcBootLoader device = new SimulatedLpcBootLoader(Name, LocId);
        private readonly LpcFlash flash = new LpcFlash();

        /// <summary>
        /// Longer than sector 0, and it ends inside sector 2.
        /// </summary>
        private readonly byte[] image = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7 + i / 256)).ToArray();

        public LpcFlashTests()
        {
            // The device is plugged in first so that it is present when SetCom names it by
            // description.
            FTDI.PlugIn(device);
            flash.SetCom(new UsbUart(), new UsbUartSettings(Name));
        }

        public void Dispose()
        {
            // The connection is closed before the device it uses is unplugged.
            flash.Close();
            FTDI.Unplug(device);
        }

        [Fact]
        public void GetDeviceInfoFindsTheDeviceByDescriptionAndByLocationId()
        {
            Assert.True(flash.GetDeviceInfo());
            Assert.Equal("LPC2138", flash.Device);
            // The expected version is the constant that the simulated device reports, so the check
            // follows any change to it.
            Assert.Equal(SimulatedLpcBootLoader.BootCodeVersion, flash.Version);

            // A second LpcFlash reaches the same device through UsbLocUartSettings, matching on
            // LocId alone.
            var byLocation = new LpcFlash();
            byLocation.SetCom(new UsbUart(), new UsbLocUartSettings { LocId = LocId });
            Assert.True(byLocation.GetDeviceInfo());
            Assert.Equal("LPC2138", byLocation.Device);
            byLocation.Close();
        }

        [Fact]
        public void WriteFlashThenReadFlashGivesTheImageBack()
        {
            Assert.True(flash.GetDeviceInfo());

            // The write has to cross sector boundaries and still read back byte for byte.
            Assert.True(flash.WriteFlash(0, image, image.Length));

            var read = new byte[image.Length];
            // ReadFlash fills the buffer passed by ref, which is sized to the image so that the
            // whole written range is compared.
            Assert.True(flash.ReadFlash(0, ref read, read.Length));
            Assert.Equal(image, read);
        }

        [Fact]
        public void CompareFlashFailsOnceOneByteBeyondTheVectorsDiffers()
        {
            Assert.True(flash.GetDeviceInfo());
            Assert.True(flash.WriteFlash(0, image, image.Length));

            Assert.True(flash.CompareFlash(0, image, image.Length));
            // This changes the first byte after the vector area, where a single difference has to
            // make CompareFlash return false.
            image[flash.LpcVectorSize]++;
            Assert.False(flash.CompareFlash(0, image, image.Length));
        }

        [Fact]
        public void WriteReportsProgressUpToOneAndResetStartsTheUserCode()
        {
            var progress = new List<double>();
            // Every reported value is collected, but only the last one is checked, and it must be
            // exactly 1.0 once the write ends.
            flash.ProgressChanged += (_, value) => progress.Add(value);
            Assert.True(flash.GetDeviceInfo());

            Assert.True(flash.WriteFlash(0, image, image.Length));
            Assert.Equal(1.0, progress.Last());

            Assert.True(flash.Reset());
            var read = new byte[4];
            // After Reset the part runs the user code instead of the boot loader, so a read
            // request now fails.
            Assert.False(flash.ReadFlash(0, ref read, read.Length));
        }

        [Fact]
        public void CheckParametersTakesOnlyAListedCrystalAndBaudPair()
        {
            // BaudRate is set in the settings because CheckParameters judges the crystal together
            // with the connection's baud rate.
            flash.SetCom(new UsbUart(), new UsbUartSettings(Name) { BaudRate = 115200 });
            flash.CrystalFrequency = 14745600;
            Assert.True(flash.CheckParameters());

            flash.CrystalFrequency = 18432000;
            // The same baud rate with a different crystal is not a listed pair, so the check
            // fails.
            Assert.False(flash.CheckParameters());
        }

        [Fact]
        public void WriteFlashRefusesAnImagePastTheFlashOrNotFromZero()
        {
            Assert.True(flash.GetDeviceInfo());

            // An image only four bytes longer than GetFlashSize is refused.
            Assert.False(flash.WriteFlash(0, new byte[flash.GetFlashSize() + 4], flash.GetFlashSize() + 4));
            // A start address other than 0 is refused even though the image would fit.
            Assert.False(flash.WriteFlash(256, image, image.Length));
        }

        [Fact]
        public void WriteFlashKeepsToTheSectorsOfASmallerPart()
        {
            // This second simulated part has its own description and location id, and SetCom below
            // switches the connection to it.
            var lpc2131 = new SimulatedLpcBootLoader("LPC2131 boot loader", 0x2131, 0x0002FF01, 8);
            FTDI.PlugIn(lpc2131);
            flash.SetCom(new UsbUart(), new UsbUartSettings("LPC2131 boot loader"));
            try
            {
                Assert.True(flash.GetDeviceInfo());
                Assert.Equal("LPC2131", flash.Device);

                // The 10000-byte image fits this part, but 32768 + 4 bytes does not, so its usable
                // flash is below 32772 bytes.
                Assert.True(flash.WriteFlash(0, image, image.Length));
                var read = new byte[image.Length];
                Assert.True(flash.ReadFlash(0, ref read, read.Length));
                Assert.Equal(image, read);
                Assert.False(flash.WriteFlash(0, new byte[32768 + 4], 32768 + 4));
            }
            finally
            {
                // This part is closed and unplugged even when an assertion fails; Dispose then
                // closes flash again and unplugs the default device.
                flash.Close();
                FTDI.Unplug(lpc2131);
            }
        }

        [Fact]
        public void GetDeviceInfoFailsForAnUnknownDescription()
        {
            // No plugged device has this description, so no connection is found.
            flash.SetCom(new UsbUart(), new UsbUartSettings("other adapter"));

            Assert.False(flash.GetDeviceInfo());
        }

        [Fact]
        public void ComUartLocateTakesComOneToNinetyNineOnly()
        {
            var id = 0;
            Assert.True(ComUart.Locate("COM7", ref id));
            Assert.Equal(7, id);

            // Each rejected name leaves id as it was, which is why it still holds 7 at the end:
            // COM0 is below the range, lowercase does not match, and COM100 is above 99.
            Assert.False(ComUart.Locate("COM0", ref id));
            Assert.False(ComUart.Locate("com7", ref id));
            Assert.False(ComUart.Locate("COM100", ref id));
            Assert.Equal(7, id);
        }
    }
}
