// Simulated stand-in for the poultry scale, a device these machines lack. Plugged into the
// stand-in USB driver, it answers the short and data packets that the scale library sends, and
// keeps the 128 KiB memory: an 8.0 configuration block and a file system of directory, FAT and
// 64-byte blocks, where files are created, written, read and listed.
using System;
using System.Buffers.Binary;
using System.Text;
using Bat1;
using FTD2XX_NET;

namespace SimulatedDevices
{
    public class SimulatedScale : SimulatedDevice
    {
        public const int ConfigurationAddress = 0x2D90;
        public const int ConfigurationSize = 768;
        public const int FilesystemAddress = 12480;

        private const byte ShortStart = 0x99, ShortEnd = 0x88, DataStart = 0x77, DataEnd = 0x66;
        private const int Handles = 199, DirectoryItemSize = 44, BlockSize = 64, Blocks = 1652;
        private const int DictionaryAddress = FilesystemAddress + 8;
        private const int DirectoryAddress = DictionaryAddress + Handles * 4;
        private const int FatAddress = DirectoryAddress + Handles * DirectoryItemSize;
        private const int DataAddress = FatAddress + Blocks * 2;
        private const ushort FatEof = 0xFFFE, FatFree = 0xFFFF;
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1);

        private long clockOffset;
        private uint address;
        private int nextDirectoryItem;
        private int openHandle;
        private int readPosition;

        /// <summary>
        /// A scale fresh from the factory: an 8.0 configuration named SCALE 1 weighing in kg up
        /// to 30 kg, and an empty file system.
        /// </summary>
        public SimulatedScale() : base("SYVILIN BAT1 Poultry Scale", 0x2011)
        {
            var config = Memory.AsSpan(ConfigurationAddress, ConfigurationSize);
            BinaryPrimitives.WriteUInt16LittleEndian(config, 0x0800);
            config[2] = 5;
            config[3] = 0x84;
            Encoding.ASCII.GetBytes("SCALE 1").CopyTo(config.Slice(4));
            BinaryPrimitives.WriteUInt32LittleEndian(config.Slice(36), 30000);
            config[41] = 3;
            BinaryPrimitives.WriteUInt16LittleEndian(config.Slice(42), 100);
            config[44] = 1;
            ushort sum = 0;
            foreach (var b in config.Slice(0, ConfigurationSize - 2))
                sum += b;
            BinaryPrimitives.WriteUInt16LittleEndian(config.Slice(ConfigurationSize - 2), (ushort)~sum);
            Format();
        }

        public byte[] Memory { get; } = new byte[0x20000];

        private uint Clock => (uint)((DateTime.Now - Epoch).Ticks / TimeSpan.TicksPerSecond + clockOffset);

        protected override void Receive(ReadOnlySpan<byte> data)
        {
            if (data.Length == 8 && data[0] == ShortStart && data[7] == ShortEnd && data[6] == Checksum(data.Slice(1, 5)))
                Command((CommandCode)data[1], BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(2)));
            else if (data.Length >= 12 && data[0] == DataStart && data[5] == DataStart && data[^1] == DataEnd
                && BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(1)) == data.Length - 8
                && data[^2] == Checksum(data[6..^2]))
                DataCommand(data[6..^2]);
            // Anything else is lost on the line: no answer, and the host sends again.
        }

        private void Command(CommandCode command, uint value)
        {
            switch (command)
            {
                case CommandCode.Version:
                    ShortReply(command, BinaryPrimitives.ReadUInt16LittleEndian(Memory.AsSpan(ConfigurationAddress)));
                    return;
                case CommandCode.GetStatus:
                    ShortReply(command, 1);
                    return;
                case CommandCode.GetTime:
                    ShortReply(command, Clock);
                    return;
                case CommandCode.SetTime:
                    clockOffset += value - (long)Clock;
                    break;
                case CommandCode.SetAddress:
                    address = value;
                    break;
                case CommandCode.GetAddress:
                    ShortReply(command, address);
                    return;
                case CommandCode.Read:
                    DataReply(Memory.AsSpan((int)address, (int)value));
                    address += value;
                    return;
                case CommandCode.DirectoryBegin:
                    nextDirectoryItem = 0;
                    var count = 0;
                    while (count < Handles && Memory[DictionaryAddress + count * 4 + 1] != 0)
                        count++;
                    ShortReply(command, (uint)count);
                    return;
                case CommandCode.DirectoryNext:
                    var item = new byte[4 + DirectoryItemSize];
                    var entry = DictionaryAddress + nextDirectoryItem++ * 4;
                    item[0] = Memory[entry + 1];
                    item[2] = Memory[entry];
                    Memory.AsSpan(DirectoryEntry(item[0]), DirectoryItemSize).CopyTo(item.AsSpan(4));
                    DataReply(item);
                    return;
                case CommandCode.FileOpen:
                    openHandle = (int)value;
                    readPosition = 0;
                    break;
                case CommandCode.FileClose:
                    openHandle = 0;
                    break;
                case CommandCode.FileRead:
                    var bytes = new byte[value];
                    for (var i = 0; i < bytes.Length; i++)
                        bytes[i] = Memory[FileByte(readPosition++, false)];
                    DataReply(bytes);
                    address += value;
                    return;
                case CommandCode.Format:
                    if (value != Constants.UsbFormatMagic)
                    {
                        ShortReply(CommandCode.Error, 0);
                        return;
                    }
                    Format();
                    break;
                case CommandCode.PowerOff:
                case CommandCode.Reload:
                case CommandCode.InSystemProgramming:
                    break;
                default:
                    ShortReply(CommandCode.Error, 0);
                    return;
            }
            ShortReply(command, 0);
        }

        private void DataCommand(ReadOnlySpan<byte> packet)
        {
            var command = (CommandCode)BinaryPrimitives.ReadUInt32LittleEndian(packet);
            var data = packet.Slice(4);
            switch (command)
            {
                case CommandCode.Write:
                    data.CopyTo(Memory.AsSpan((int)address));
                    break;
                case CommandCode.FileWrite:
                    foreach (var b in data)
                        Memory[FileByte(FileSize, true)] = b;
                    break;
                case CommandCode.FileCreate:
                    ShortReply(command, FileCreate(data));
                    return;
                default:
                    ShortReply(CommandCode.Error, 0);
                    return;
            }
            address += (uint)data.Length;
            ShortReply(command, 0);
        }

        /// <summary>
        /// Takes the lowest free handle, lists it at the end of the dictionary and opens the new,
        /// empty file for writing.
        /// </summary>
        private uint FileCreate(ReadOnlySpan<byte> data)
        {
            var slot = 0;
            var used = new bool[Handles + 1];
            while (Memory[DictionaryAddress + slot * 4 + 1] != 0)
                used[Memory[DictionaryAddress + slot++ * 4 + 1]] = true;
            openHandle = Array.IndexOf(used, false, 1);
            Memory[DictionaryAddress + slot * 4] = data[0];
            Memory[DictionaryAddress + slot * 4 + 1] = (byte)openHandle;
            var item = Memory.AsSpan(DirectoryEntry(openHandle), DirectoryItemSize);
            item.Clear();
            data.Slice(2, 32).CopyTo(item);
            BinaryPrimitives.WriteUInt32LittleEndian(item.Slice(40), Clock);
            return (uint)openHandle;
        }

        private static int DirectoryEntry(int handle) => DirectoryAddress + (handle - 1) * DirectoryItemSize;

        private int FileSize
        {
            get => BinaryPrimitives.ReadInt32LittleEndian(Memory.AsSpan(DirectoryEntry(openHandle) + 36));
            set => BinaryPrimitives.WriteInt32LittleEndian(Memory.AsSpan(DirectoryEntry(openHandle) + 36), value);
        }

        /// <summary>
        /// The memory address of a byte of the open file, following its chain from the start
        /// block (counted from 1) through the FAT; appending one byte takes a free block when the
        /// last one is full.
        /// </summary>
        private int FileByte(int position, bool append)
        {
            var start = Memory.AsSpan(DirectoryEntry(openHandle) + 32);
            var block = BinaryPrimitives.ReadUInt16LittleEndian(start) - 1;
            if (append && position % BlockSize == 0)
            {
                var free = 0;
                while (Fat(free) != FatFree)
                    free++;
                SetFat(free, FatEof);
                if (block < 0)
                    BinaryPrimitives.WriteUInt16LittleEndian(start, (ushort)(free + 1));
                else
                    SetFat(LastBlock(block), (ushort)free);
            }
            if (block < 0)
                block = BinaryPrimitives.ReadUInt16LittleEndian(start) - 1;
            for (var i = 0; i < position / BlockSize; i++)
                block = Fat(block);
            if (append)
                FileSize = position + 1;
            return DataAddress + block * BlockSize + position % BlockSize;
        }

        private int LastBlock(int block)
        {
            while (Fat(block) != FatEof)
                block = Fat(block);
            return block;
        }

        private ushort Fat(int block) => BinaryPrimitives.ReadUInt16LittleEndian(Memory.AsSpan(FatAddress + block * 2));

        private void SetFat(int block, ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Memory.AsSpan(FatAddress + block * 2), value);

        /// <summary>
        /// Writes the file system header, and clears the dictionary, the directory and the FAT.
        /// </summary>
        private void Format()
        {
            var header = Memory.AsSpan(FilesystemAddress, DataAddress - FilesystemAddress);
            header.Clear();
            header[0] = 48;
            header[1] = 16;
            header[2] = Handles;
            header[3] = BlockSize;
            BinaryPrimitives.WriteUInt16LittleEndian(header.Slice(4), Blocks);
            for (var i = 0; i < Blocks; i++)
                SetFat(i, FatFree);
        }

        private void ShortReply(CommandCode command, uint value)
        {
            Span<byte> packet = stackalloc byte[8];
            packet[0] = ShortStart;
            packet[1] = (byte)((byte)command | Constants.UsbCmdReply);
            BinaryPrimitives.WriteUInt32LittleEndian(packet.Slice(2), value);
            packet[6] = Checksum(packet.Slice(1, 5));
            packet[7] = ShortEnd;
            Send(packet);
        }

        private void DataReply(ReadOnlySpan<byte> data)
        {
            var packet = new byte[data.Length + 8];
            packet[0] = packet[5] = DataStart;
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(1), (ushort)data.Length);
            BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(3), (ushort)data.Length);
            data.CopyTo(packet.AsSpan(6));
            packet[^2] = Checksum(data);
            packet[^1] = DataEnd;
            Send(packet);
        }

        private static byte Checksum(ReadOnlySpan<byte> data)
        {
            byte sum = 0;
            foreach (var b in data)
                sum += b;
            return (byte)~sum;
        }
    }
}
