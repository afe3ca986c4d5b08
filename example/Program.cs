using System;
using System.IO;
using Bat1;
using Bat1.Config;
using Bat1.Connection;
using FTD2XX_NET;
using SimulatedDevices;
using Syvilin.Bat1.Programmer.Core.LpcProcesor;
using Syvilin.Bat1.Programmer.Core.Uart.Config;
using Syvilin.FirmwareUtils;

namespace Example
{
    /// <summary>
    /// Converts an Intel HEX file to a BFW file, flashes its code through the boot loader, and
    /// adds a file of samples to the scale, all on the simulated devices of stubs/.
    /// </summary>
    public static class Program
    {
        private const string BootLoaderName = "LPC boot loader";

        /// <summary>
        /// Exit codes: 2 for usage, 1 for any failure, 0 only when the flash is verified and the
        /// scale saved.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: Example <file.hex>");
                return 2;
            }

            Console.WriteLine("No hardware here: a simulated scale and a simulated boot loader are plugged into the stand-in USB driver.");
            // Plug order is list order: scale first, boot loader second. The boot loader's
            // description is the same constant given to UsbUartSettings below.
            FTDI.PlugIn(new SimulatedScale());
            FTDI.PlugIn(new SimulatedLpcBootLoader(BootLoaderName, 1));

            BfwFile firmware;
            try
            {
                var bfw = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(args[0]) + ".bfw");
                Bfw1Converter.Hex2Bfw(args[0], bfw, "EXAMPLE FIRMWARE", new Version(8, 0, 5));
                firmware = BfwFile.Load(bfw);
            }
            catch (Exception e) when (e is IOException || e is InvalidDataException)
            {
                Console.Error.WriteLine($"Cannot convert {args[0]}: {e.Message}");
                return 1;
            }
            Console.WriteLine($"BFW: {firmware.Signature.Description}, version {firmware.Signature.Version}, {firmware.Signature.Size} bytes");

            var flash = new LpcFlash();
            flash.SetCom(new UsbUart(), new UsbUartSettings(BootLoaderName));
            if (!flash.GetDeviceInfo())
            {
                Console.Error.WriteLine("No boot loader answers.");
                return 1;
            }
            var code = firmware.Code.ToArray();
            // The compare runs only after a successful write, both from address 0 over the whole
            // code.
            var flashed = flash.WriteFlash(0, code, code.Length) && flash.CompareFlash(0, code, code.Length);
            flash.Close();
            Console.WriteLine($"Flash: {flash.Device}, boot code {flash.Version}, {(flashed ? "written and verified" : "failed")}");

            // Disposed on every return below.
            using var scale = new Bat1Device(new PacketAdapter());
            if (!scale.LoadDevice(true))
            {
                Console.Error.WriteLine("No scale answers.");
                return 1;
            }
            Console.WriteLine($"Scale: firmware {scale.GetFirmwareVersion()}, name {scale.GetScaleName()}, units {scale.GetWeighingUnits()}");
            PrintFiles(scale);

            var file = scale.FileCreate();
            scale.SetFileName(file, "EXAMPLE");
            scale.SetFileNote(file, "3 BIRDS");
            // Room for samples 0..2 is made before the loop sets them.
            scale.FileAllocSamples(file, 3);
            for (var sample = 0; sample < 3; sample++)
            {
                // Weights 1800, 1850, 1900.
                scale.SetSampleWeight(file, sample, 1800 + 50 * sample);
                scale.SetSampleTimestamp(file, sample, DateTime.Now);
                scale.SetSampleFlag(file, sample, new SampleDesignation { Flag = SampleFlag.Ok });
            }
            // Reloads only after a successful save, so the second listing reads back what the
            // scale stored.
            if (!scale.SaveDevice() || !scale.LoadDevice(true))
            {
                Console.Error.WriteLine("Saving to the scale failed.");
                return 1;
            }
            Console.WriteLine("After saving and loading again:");
            PrintFiles(scale);
            // A failed flash still gives 1 after the scale part has run.
            return flashed ? 0 : 1;
        }

        private static void PrintFiles(Bat1Device scale)
        {
            Console.WriteLine($"  {scale.GetFilesCount()} file(s)");
            for (var i = 0; i < scale.GetFilesCount(); i++)
                Console.WriteLine($"  {scale.GetFileName(i)}: {scale.GetFileSamplesCount(i)} samples");
        }
    }
}
