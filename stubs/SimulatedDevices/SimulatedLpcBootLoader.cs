// Stand-in (simulated device) for an LPC213x processor's serial boot loader, an LPC2138 unless told
// otherwise, reached through the stand-in USB driver, so that LpcFlash runs through UsbUart on
// machines that lack the hardware.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FTD2XX_NET;

namespace SimulatedDevices
{
    /// <summary>
    /// DTR released holds the processor in reset and RTS released selects the boot loader: releasing
    /// reset with boot select active starts the boot loader out of sync, otherwise user code, which
    /// ignores the host. The boot loader takes one text line per command and answers its return code.
    /// </summary>
    public class SimulatedLpcBootLoader : SimulatedDevice
    {
        private const int RamAddress = 0x40000000;
        private const int BootMajor = 2;
        private const int BootMinor = 1;
        private const int UnlockCode = 23130;
        private const int BlockSize = 900;
        private const int LineSize = 45;

        private enum Mode { UserCode, AwaitQuestion, AwaitSynchronized, AwaitCrystal, Command, WriteData, ReadData }

        // Codes as LpcIsp's ReturnCode enum numbers them.
        private const int Success = 0, InvalidCommand = 1, SrcAddrError = 2, DstAddrError = 3, SrcAddrNotMapped = 4,
            DstAddrNotMapped = 5, CountError = 6, InvalidSector = 7, SectorNotBlank = 8, NotPrepared = 9,
            CompareError = 10, ParamError = 12, AddrError = 13, AddrNotMapped = 14, CmdLocked = 15, InvalidCode = 16;

        private readonly int partId;
        private readonly byte[] flash;
        private readonly byte[] ram = new byte[32768];
        private readonly bool[] prepared;
        private readonly List<byte> line = new List<byte>();
        private readonly List<byte> block = new List<byte>();
        private Mode mode = Mode.UserCode;
        private bool resetHeld;
        private bool echo;
        private bool unlocked;
        private int dataAddress;
        private int dataLeft;

        /// <summary>
        /// The part's flash holds sectors 0 to sectors - 1: an LPC2131 has 8, an LPC2138 27.
        /// </summary>
        public SimulatedLpcBootLoader(string description, uint locId, int partId = 0x0002FF25, int sectors = 27)
            : base(description, locId)
        {
            this.partId = partId;
            flash = Enumerable.Repeat((byte)0xFF, SectorStart(sectors)).ToArray();
            prepared = new bool[sectors];
        }

        public static string BootCodeVersion => BootMajor + "." + BootMinor;

        protected override void LinesChanged(bool dtr, bool rts)
        {
            if (resetHeld && dtr)
            {
                // This stub starts user code whenever boot select is inactive, even over blank
                // flash. The real boot loader stays in ISP mode when it finds no valid user code.
                mode = rts ? Mode.UserCode : Mode.AwaitQuestion;
                echo = true;
                unlocked = false;
                Array.Clear(prepared);
                line.Clear();
            }
            resetHeld = !dtr;
        }

        protected override void Receive(ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
            {
                if (resetHeld || mode == Mode.UserCode)
                {
                    continue;
                }
                if (mode == Mode.AwaitQuestion)
                {
                    if (b == '?')
                    {
                        Send("Synchronized");
                        mode = Mode.AwaitSynchronized;
                    }
                    continue;
                }
                if (echo)
                {
                    Send(new[] { b });
                }
                line.Add(b);
                if (b == '\n')
                {
                    var text = Encoding.ASCII.GetString(line.ToArray()).TrimEnd('\r', '\n');
                    line.Clear();
                    Line(text);
                }
            }
        }

        private void Line(string text)
        {
            switch (mode)
            {
                case Mode.AwaitSynchronized:
                    mode = text == "Synchronized" ? Mode.AwaitCrystal : Mode.AwaitQuestion;
                    break;
                case Mode.AwaitCrystal:
                    // Any integer passes as the crystal frequency and is otherwise ignored. The
                    // real boot loader uses this value to time its flash operations.
                    mode = int.TryParse(text, out _) ? Mode.Command : Mode.AwaitQuestion;
                    break;
                case Mode.WriteData:
                    WriteData(text);
                    return;
                case Mode.ReadData:
                    ReadData(text);
                    return;
                default:
                    Command(text);
                    return;
            }
            if (mode != Mode.AwaitQuestion)
            {
                Send("OK");
            }
        }

        private void Command(string text)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var args = new int[words.Length];
            for (var i = 1; i < words.Length; i++)
            {
                if (!int.TryParse(words[i], out args[i]) && !(words[0] == "G" && i == 2))
                {
                    Send(ParamError);
                    return;
                }
            }
            // The command letter and the count of words, e.g. "P3" for "P 0 26".
            switch ((words.FirstOrDefault() ?? "") + words.Length)
            {
                case "U2":
                    unlocked = args[1] == UnlockCode;
                    Send(unlocked ? Success : InvalidCode);
                    break;
                case "A2":
                    echo = args[1] != 0;
                    Send(Success);
                    break;
                case "J1":
                    Send(Success);
                    Send(partId);
                    break;
                case "K1":
                    // Minor first, then major, one digit a line.
                    Send(Success);
                    Send(BootMinor);
                    Send(BootMajor);
                    break;
                case "P3":
                    Send(Sectors(args[1], args[2], false, false));
                    break;
                case "E3":
                    var code = Sectors(args[1], args[2], true, true);
                    if (code == Success)
                    {
                        Array.Fill(flash, (byte)0xFF, SectorStart(args[1]), SectorStart(args[2] + 1) - SectorStart(args[1]));
                        Array.Clear(prepared);
                    }
                    Send(code);
                    break;
                case "I3":
                    BlankCheck(args[1], args[2]);
                    break;
                case "C4":
                    Copy(args[1], args[2], args[3]);
                    break;
                case "M4":
                    Compare(args[1], args[2], args[3]);
                    break;
                case "G3":
                    Go(args[1], words[2]);
                    break;
                case "W3":
                case "R3":
                    Transfer(words[0] == "W", args[1], args[2]);
                    break;
                default:
                    Send(InvalidCommand);
                    break;
            }
        }

        /// <summary>
        /// Checks a sector range and, for prepare, marks it prepared; erase also needs the unlock and
        /// the prepare.
        /// </summary>
        private int Sectors(int start, int end, bool locked, bool needsPrepare)
        {
            if (start < 0 || end < start || end >= prepared.Length)
            {
                return InvalidSector;
            }
            if (locked && !unlocked)
            {
                return CmdLocked;
            }
            for (var s = start; s <= end; s++)
            {
                if (needsPrepare && !prepared[s])
                {
                    return NotPrepared;
                }
                prepared[s] = true;
            }
            return Success;
        }

        private void BlankCheck(int start, int end)
        {
            if (start < 0 || end < start || end >= prepared.Length)
            {
                Send(InvalidSector);
                return;
            }
            var from = SectorStart(start);
            var at = Array.FindIndex(flash, from, SectorStart(end + 1) - from, b => b != 0xFF);
            if (at < 0)
            {
                Send(Success);
                return;
            }
            Send(SectorNotBlank);
            Send(at);
            Send(BitConverter.ToInt32(flash, at & ~3));
        }

        /// <summary>
        /// Programming only clears bits, so the flash keeps the AND of old and new.
        /// </summary>
        private void Copy(int flashAddress, int ramAddress, int count)
        {
            var code = Success;
            if (!unlocked)
            {
                code = CmdLocked;
            }
            else if (count != 256 && count != 512 && count != 1024 && count != 4096)
            {
                code = CountError;
            }
            else if (flashAddress % 256 != 0)
            {
                code = DstAddrError;
            }
            else if (ramAddress % 4 != 0)
            {
                code = SrcAddrError;
            }
            else if (Map(flashAddress, count, out _) != flash)
            {
                code = DstAddrNotMapped;
            }
            else if (Map(ramAddress, count, out _) != ram)
            {
                code = SrcAddrNotMapped;
            }
            else if (!Enumerable.Range(0, prepared.Length).Where(s => SectorStart(s) < flashAddress + count
                && SectorStart(s + 1) > flashAddress).All(s => prepared[s]))
            {
                code = NotPrepared;
            }
            else
            {
                for (var i = 0; i < count; i++)
                {
                    flash[flashAddress + i] &= ram[ramAddress - RamAddress + i];
                }
                Array.Clear(prepared);
            }
            Send(code);
        }

        private void Compare(int first, int second, int count)
        {
            if (first % 4 != 0 || second % 4 != 0)
            {
                Send(AddrError);
                return;
            }
            if (count % 4 != 0)
            {
                Send(CountError);
                return;
            }
            var a = Map(first, count, out var i);
            var b = Map(second, count, out var j);
            if (a == null || b == null)
            {
                Send(AddrNotMapped);
                return;
            }
            for (var n = 0; n < count; n++)
            {
                if (a[i + n] != b[j + n])
                {
                    Send(CompareError);
                    Send(n);
                    return;
                }
            }
            Send(Success);
        }

        private void Go(int address, string startMode)
        {
            if (!unlocked)
            {
                Send(CmdLocked);
            }
            else if (address % 4 != 0 || Map(address, 4, out _) == null)
            {
                Send(AddrError);
            }
            else if (startMode != "A" && startMode != "T")
            {
                Send(ParamError);
            }
            else
            {
                Send(Success);
                // This only stops answering, and the copied code never runs. The real part jumps
                // to the address in ARM or Thumb state.
                mode = Mode.UserCode;
            }
        }

        /// <summary>
        /// W writes RAM only, R reads flash or RAM; the data then goes in uuencoded blocks.
        /// </summary>
        private void Transfer(bool write, int address, int count)
        {
            if (address % 4 != 0)
            {
                Send(AddrError);
            }
            else if (count % 4 != 0)
            {
                Send(CountError);
            }
            else if (Map(address, count, out _) is not { } memory || (write && memory != ram))
            {
                Send(AddrNotMapped);
            }
            else
            {
                Send(Success);
                dataAddress = address;
                dataLeft = count;
                block.Clear();
                mode = write ? Mode.WriteData : Mode.ReadData;
                if (!write)
                {
                    SendBlock();
                }
            }
        }

        /// <summary>
        /// Takes uuencoded lines until the block is full, then its checksum line, answering OK and
        /// storing the block or RESEND and dropping it.
        /// </summary>
        private void WriteData(string text)
        {
            var size = Math.Min(BlockSize, dataLeft);
            if (block.Count < size)
            {
                var count = Math.Min(Decode(text, 0), size - block.Count);
                for (var i = 0; i < count; i += 3)
                {
                    var group = 0;
                    for (var k = 1; k <= 4; k++)
                    {
                        group = group << 6 | Decode(text, i / 3 * 4 + k);
                    }
                    block.AddRange(new[] { (byte)(group >> 16), (byte)(group >> 8), (byte)group }.Take(count - i));
                }
                return;
            }
            if (int.TryParse(text, out var sum) && sum == block.Sum(b => b))
            {
                block.CopyTo(ram, dataAddress - RamAddress);
                dataAddress += block.Count;
                dataLeft -= block.Count;
                Send("OK");
            }
            else
            {
                Send("RESEND");
            }
            block.Clear();
            if (dataLeft == 0)
            {
                mode = Mode.Command;
            }
        }

        /// <summary>
        /// The host confirms each block with OK before the next one goes, or asks for it again.
        /// </summary>
        private void ReadData(string text)
        {
            if (text == "OK")
            {
                dataAddress += Math.Min(BlockSize, dataLeft);
                dataLeft -= Math.Min(BlockSize, dataLeft);
            }
            else if (text != "RESEND")
            {
                dataLeft = 0;
            }
            if (dataLeft == 0)
            {
                mode = Mode.Command;
                return;
            }
            SendBlock();
        }

        private void SendBlock()
        {
            var memory = Map(dataAddress, dataLeft, out var offset);
            var size = Math.Min(BlockSize, dataLeft);
            for (var n = 0; n < size; n += LineSize)
            {
                var count = Math.Min(LineSize, size - n);
                var text = new StringBuilder().Append(Encode(count));
                for (var i = 0; i < count; i += 3)
                {
                    var group = Enumerable.Range(i, 3).Aggregate(0, (v, k) => v << 8 | (k < count ? memory[offset + n + k] : 0));
                    text.Append(Encode(group >> 18)).Append(Encode(group >> 12)).Append(Encode(group >> 6)).Append(Encode(group));
                }
                Send(text.ToString());
            }
            Send(new ArraySegment<byte>(memory, offset, size).Sum(b => b));
        }

        /// <summary>
        /// The memory holding count bytes from address, flash or RAM, with the index of address in it.
        /// </summary>
        private byte[] Map(int address, int count, out int offset)
        {
            offset = address;
            if (count >= 0 && address >= 0 && (long)address + count <= flash.Length)
            {
                return flash;
            }
            offset = address - RamAddress;
            if (count >= 0 && offset >= 0 && (long)offset + count <= ram.Length)
            {
                return ram;
            }
            return null;
        }

        private static int SectorStart(int sector)
        {
            return Math.Min(sector, 8) * 4096 + Math.Clamp(sector - 8, 0, 14) * 32768 + Math.Max(sector - 22, 0) * 4096;
        }

        private static char Encode(int value)
        {
            value &= 0x3F;
            return value == 0 ? '`' : (char)(value + ' ');
        }

        /// <summary>
        /// A character missing from a short line counts as zero.
        /// </summary>
        private static int Decode(string text, int index)
        {
            return index < text.Length ? (text[index] - ' ') & 0x3F : 0;
        }

        private void Send(int number)
        {
            Send(number.ToString());
        }

        private void Send(string text)
        {
            Send(Encoding.ASCII.GetBytes(text + "\r\n"));
        }
    }
}
