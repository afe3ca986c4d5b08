/*
 * Checks the round trip from an Intel HEX file through Bfw1Converter.Hex2Bfw to BfwFile.Load, and
 * that Load rejects a file whose bytes were altered or cut short. Each test writes its HEX input
 * and BFW output into a private temporary folder, converts first, and then either loads the result
 * or corrupts it and loads it again.
 */
using System;
using System.IO;
using System.Linq;
using Syvilin.FirmwareUtils;
using Xunit;

namespace Tests
{
    public sealed class FirmwareUtilsTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temporary folder,
        /// and Dispose removes it with everything in it.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(folder, true);

        /// <summary>
        /// Four bytes at 0x0000, three at 0x10002 behind an extended linear address record.
        /// </summary>
        private string WriteHex()
        {
            var path = Path.Combine(folder, "code.hex");
            // Per the Intel HEX format, each record ends in a checksum over its own bytes, so
            // changing a data byte here also needs a new checksum.
            File.WriteAllLines(path, new[]
            {
                ":0400000001020304F2",
                ":020000040001F9",
                ":03000200AABBCCCA",
                ":00000001FF",
            });
            return path;
        }

        private string ConvertToBfw()
        {
            var bfw = Path.Combine(folder, "code.bfw");
            // The description and version passed here are the signature values that the load test
            // expects back.
            Bfw1Converter.Hex2Bfw(WriteHex(), bfw, "SCALE FW", new Version(8, 0, 5));
            return bfw;
        }

        [Fact]
        public void Hex2BfwThenLoadGivesBackTheCodeFromAddressZero()
        {
            var bfw = ConvertToBfw();

            var file = BfwFile.Load(bfw);

            // Load returns one block from MinAddress 0 to the last written byte, 0x10002 + 3 =
            // 0x10005 bytes, and every address that no record wrote reads as 0xFF.
            var expected = Enumerable.Repeat((byte)0xFF, 0x10005).ToArray();
            new byte[] { 1, 2, 3, 4 }.CopyTo(expected, 0);
            new byte[] { 0xAA, 0xBB, 0xCC }.CopyTo(expected, 0x10002);
            Assert.Equal("SCALE FW", file.Signature.Description);
            Assert.Equal(new Version(8, 0, 5), file.Signature.Version);
            Assert.Equal(0u, file.Signature.MinAddress);
            Assert.Equal((uint)expected.Length, file.Signature.Size);
            Assert.Equal(expected, file.Code.ToArray());
            var onDisk = File.ReadAllBytes(bfw);
            // The tail of the file differs from the code that Load returns, so the file does not
            // hold the image as plain bytes at its end.
            Assert.NotEqual(expected, onDisk[^expected.Length..]);
        }

        [Fact]
        public void LoadRefusesAChangedSignatureAndAShortCode()
        {
            var bfw = ConvertToBfw();
            var bytes = File.ReadAllBytes(bfw);

            // Flipping the lowest bit of the first byte is enough to make Load throw; the
            // untouched bytes array is reused for the truncation case.
            var changed = (byte[])bytes.Clone();
            changed[0] ^= 0x01;
            File.WriteAllBytes(bfw, changed);
            Assert.Throws<InvalidDataException>(() => BfwFile.Load(bfw));

            // A file only one byte short of its full length must also be refused.
            File.WriteAllBytes(bfw, bytes.Take(bytes.Length - 1).ToArray());
            Assert.Throws<InvalidDataException>(() => BfwFile.Load(bfw));
        }
    }
}
