// Stand-in for IntelHexFormatReader's HexFileReader, which no registry here serves. It parses the
// records of an Intel HEX file (data, end of file, extended segment and linear addresses, start
// segment and linear addresses) into a memory block, checks each record's checksum and length, and
// throws an IOException naming the line that is not a valid record.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using IntelHexFormatReader.Model;

namespace IntelHexFormatReader
{
    public class HexFileReader
    {
        private readonly IEnumerable<string> lines;
        private readonly int memorySize;

        public HexFileReader(IEnumerable<string> lines, int memorySize)
        {
            this.lines = lines ?? throw new ArgumentNullException(nameof(lines));
            this.memorySize = memorySize;
        }

        public MemoryBlock Parse()
        {
            var block = new MemoryBlock(memorySize);
            var baseAddress = 0;
            var lineNumber = 0;

            foreach (var line in lines)
            {
                lineNumber++;
                var record = Decode(line.Trim(), lineNumber);
                var type = record[3];
                var dataLength = record[0];
                var data = new ReadOnlySpan<byte>(record, 4, dataLength);

                switch (type)
                {
                    case 0x00:
                        var address = baseAddress + (record[1] << 8 | record[2]);
                        if (address + dataLength > memorySize)
                            throw Error(lineNumber, $"data at 0x{address:X} lies beyond the memory size 0x{memorySize:X}");
                        for (var i = 0; i < dataLength; i++)
                        {
                            var cell = block.Cells[address + i];
                            cell.Value = data[i];
                            cell.Modified = true;
                        }
                        break;
                    case 0x01:
                        ExpectLength(dataLength, 0, lineNumber);
                        return block;
                    case 0x02:
                        ExpectLength(dataLength, 2, lineNumber);
                        baseAddress = (data[0] << 8 | data[1]) << 4;
                        break;
                    case 0x04:
                        ExpectLength(dataLength, 2, lineNumber);
                        baseAddress = (data[0] << 8 | data[1]) << 16;
                        break;
                    case 0x03:
                        // A start address says where the code runs from (here CS:IP); it sets no memory.
                        ExpectLength(dataLength, 4, lineNumber);
                        block.StartAddress = (uint)(BinaryPrimitives.ReadUInt16BigEndian(data) << 4) + BinaryPrimitives.ReadUInt16BigEndian(data[2..]);
                        break;
                    case 0x05:
                        ExpectLength(dataLength, 4, lineNumber);
                        block.StartAddress = BinaryPrimitives.ReadUInt32BigEndian(data);
                        break;
                    default:
                        throw Error(lineNumber, $"unknown record type {type:X2}");
                }
            }

            throw Error(lineNumber, "the end of file record is missing");
        }

        /// <summary>
        /// Gives the record's bytes: length, address (2), type, data, checksum.
        /// </summary>
        private static byte[] Decode(string line, int lineNumber)
        {
            if (line.Length < 11 || line[0] != ':' || line.Length % 2 == 0)
                throw Error(lineNumber, "not a record");

            var record = new byte[(line.Length - 1) / 2];
            byte sum = 0;
            for (var i = 0; i < record.Length; i++)
            {
                if (!byte.TryParse(line.AsSpan(1 + 2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out record[i]))
                    throw Error(lineNumber, "not hexadecimal");
                sum += record[i];
            }

            if (record.Length != record[0] + 5)
                throw Error(lineNumber, "the length does not match the data");
            if (sum != 0)
                throw Error(lineNumber, "wrong checksum");
            return record;
        }

        private static void ExpectLength(int dataLength, int expected, int lineNumber)
        {
            if (dataLength != expected)
                throw Error(lineNumber, $"the record needs {expected} data bytes");
        }

        private static IOException Error(int lineNumber, string reason) =>
            new IOException($"Intel HEX line {lineNumber}: {reason}.");
    }
}
