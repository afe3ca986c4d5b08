/*
 * Runs a line-based serial programming dialogue with a target device: a simple command ends in CR
 * LF and is answered by an optional echo of itself, then a return-code digit. SetCom hands over
 * the port, CheckConnect opens it lazily on the first send, and Disconnect drops it after a failed
 * write. Each command builds its text in fTxBuffer and calls SimpleCommand, which sends it, reads
 * the reply into fRxBuffer and stores the code in ErrorCode. WriteToRam and ReadMemory move data
 * in blocks of up to 900 bytes made of uuencoded lines of up to 45 bytes, each block closed by a
 * decimal byte-sum checksum. fEnableEcho, set by Synchronize and Echo, tells every receive path
 * whether to consume the echo first.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Bat1.Connection;
using Syvilin.Bat1.Programmer.Core.LpcProcesor.Enums;
using Syvilin.Bat1.Programmer.Core.Uart;
using Syvilin.Bat1.Programmer.Core.Uart.Config;
using Syvilin.Bat1.Programmer.Core.Utils;

namespace Syvilin.Bat1.Programmer.Core.LpcProcesor
{
    public abstract class LpcIsp : OperationWatcher
    {
        private UartSettings ComSettings;
        public global::Bat1.Connection.Uart port;
        /// <summary>
        /// Last text sent; the echo checks compare the device's echo with it, so it must still hold
        /// the sent text when the matching receive runs.
        /// </summary>
        private CString fTxBuffer = new CString(LpcBufferSize);
        /// <summary>
        /// Last bytes received; each read replaces it before the caller parses it.
        /// </summary>
        private CString fRxBuffer = new CString(LpcBufferSize);
        /// <summary>
        /// True while the device repeats its input; each receive path then reads and checks that
        /// echo before the real reply.
        /// </summary>
        private bool fEnableEcho;
        private readonly CString OkReply = (CString) "OK\r\n";
        private readonly CString SynchronizedCmd = (CString) "Synchronized\r\n";
        /// <summary>
        /// Size of every receive buffer; variable-length reads take at most 127 bytes, so the zero
        /// written after the data still fits.
        /// </summary>
        private const int LpcBufferSize = 128;
        private const int RxLineTimeout = 1000;
        private const int RxTimeout = 2000;
        private const int LpcRamAddressDefault = 0x40000200;
        private const int LpcVectorSizeDefault = 64;
        /// <summary>
        /// Lowest address WriteToRam accepts. Addresses are formatted in decimal, so the default
        /// 0x40000200 is sent as 1073742336.
        /// </summary>
        public int LpcRamAddress { get; private set; } = LpcRamAddressDefault;
        public int LpcVectorSize { get; private set; } = LpcVectorSizeDefault;
        /// <summary>
        /// A block is 20 lines of 45 bytes, 900 bytes, checksummed as one; a full line encodes to
        /// 63 characters: a length character, 60 data characters, CR LF.
        /// </summary>
        private const int UuLines = 20;
        private const int UuLineSize = 45;

        /// <summary>
        /// Defaults: an 18432000 Hz crystal and a device that echoes its input.
        /// </summary>
        protected LpcIsp()
        {
            CrystalFrequency = 18432000;
            ErrorCode = ReturnCode.CmdSuccess;
            fEnableEcho = true;
        }

        public int CrystalFrequency { get; set; }

        public ReturnCode ErrorCode { get; set; }

        /// <summary>
        /// Only stores the port and settings; CheckConnect opens the port on the next command, and
        /// CheckParameters reads ComSettings, so this must be called first.
        /// </summary>
        public void SetCom(global::Bat1.Connection.Uart port, UartSettings comSettings)
        {
            this.port = port;
            ComSettings = comSettings;
        }

        public void Close()
        {
            Disconnect();
        }

        /// <summary>
        /// Setting port to null makes CheckConnect return false, so every command fails until
        /// SetCom supplies a port again.
        /// </summary>
        public void Disconnect()
        {
            if (port == null)
                return;
            port.Close();
            port = null;
        }

        /// <summary>
        /// Accepts only the listed pairs of crystal frequency and ComSettings.BaudRate; any other
        /// frequency gives false. The default 18432000 Hz with 115200 baud gives false, and
        /// 14745600 Hz is the only frequency that allows 115200.
        /// </summary>
        public bool CheckParameters()
        {
            switch (CrystalFrequency)
            {
                case 10000000:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                            return true;
                        default:
                            return false;
                    }

                case 11059200:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 57600:
                            return true;
                        default:
                            return false;
                    }

                case 12288000:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                            return true;
                        default:
                            return false;
                    }

                case 14745600:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                        case 57600:
                        case 115200:
                            return true;
                        default:
                            return false;
                    }

                case 15360000:
                    if (ComSettings.BaudRate == 9600)
                        return true;
                    return false;

                case 18432000:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 57600:
                            return true;
                        default:
                            return false;
                    }

                case 19660800:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                            return true;
                        default:
                            return false;
                    }

                case 24576000:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                            return true;
                        default:
                            return false;
                    }

                case 25000000:
                    switch (ComSettings.BaudRate)
                    {
                        case 9600:
                        case 19200:
                        case 38400:
                            return true;
                        default:
                            return false;
                    }

                default:
                    return false;
            }
        }

        /// <summary>
        /// Drives DTR and RTS through a fixed sequence with 850 ms of pauses in total, ending with
        /// both false; it fails only when no port can be opened.
        /// </summary>
        public bool EnterProgramming()
        {
            if (!CheckConnect())
            {
                Trace.WriteLine("LpcIsp: Enter programming");
                return false;
            }

            port.Dtr = false;
            port.Rts = false;
            Thread.Sleep(200);
            port.Rts = true;
            Thread.Sleep(200);
            port.Dtr = true;
            Thread.Sleep(100);
            port.Dtr = false;
            Thread.Sleep(150);
            port.Rts = false;
            Thread.Sleep(200);
            return true;
        }

        /// <summary>
        /// Holds DTR true for 100 ms with RTS false, then releases DTR.
        /// </summary>
        public bool ResetTarget()
        {
            if (!CheckConnect())
            {
                Trace.WriteLine("LpcIsp: Reset can't connect");
                return false;
            }

            port.Dtr = true;
            port.Rts = false;
            Thread.Sleep(100);
            port.Dtr = false;
            return true;
        }

        /// <summary>
        /// Opening handshake: sends one byte and expects the fixed synchronized text. It then sends
        /// that text back and expects OK, and finally sends the crystal frequency and expects OK
        /// again. A write failure or a missing OK returns false.
        /// </summary>
        public bool Synchronize()
        {
            byte[] cmd = {63};
            if (!CheckConnect())
            {
                Trace.WriteLine("LpcIsp: Synchronize can't connect");
                return false;
            }

            // Pending input is flushed so the fixed-length reads below start at the reply. Echo is
            // assumed on, because each sent line is expected back before its OK.
            port.Flush();
            fEnableEcho = true;
            if (port.Write(cmd, 1) != 1)
            {
                Disconnect();
                Trace.WriteLine("LpcIsp: Can't send question");
                return false;
            }

            // A missing or different first reply does not stop the handshake; after a 200 ms pause
            // the result depends on the OK replies below.
            if (!ReceiveFixed(SynchronizedCmd))
            {
                Trace.WriteLine("LpcIsp: SYNCHRONIZED_CMD not received");
                Thread.Sleep(200);
            }

            fTxBuffer = SynchronizedCmd;
            if (!Send())
            {
                Trace.WriteLine("LpcIsp: can't send SYNCHRONIZED_CMD");
                return false;
            }

            if (!ReceiveMatch(OkReply))
            {
                Trace.WriteLine("LpcIsp: OK_REPLY not received");
                return false;
            }

            // The frequency is sent in kHz as decimal text: 18432000 Hz becomes "18432\r\n".
            fTxBuffer = (CString) (CrystalFrequency / 1000 + "\r\n");
            if (!Send())
            {
                Trace.WriteLine("LpcIsp: can't send CrystalFrequency");
                return false;
            }

            if (!ReceiveMatch(OkReply))
            {
                Trace.WriteLine("LpcIsp: OK_REPLY crystal not received");
                return false;
            }

            return true;
        }

        public bool Unlock()
        {
            fTxBuffer = (CString) "U 23130\r\n";
            return SimpleCommand();
        }

        public bool Echo(bool on)
        {
            fTxBuffer = (CString) ("A " + (on ? "1" : "0") + "\r\n");
            if (!SimpleCommand())
                return false;
            // The flag changes only on success, because the reply to this very command is still
            // read under the old setting.
            fEnableEcho = on;
            return true;
        }

        /// <summary>
        /// Sends the write command, then the data as blocks through SendBlock. A failed block
        /// returns false with the earlier blocks already sent. data must hold at least size bytes
        /// from index 0.
        /// </summary>
        public bool WriteToRam(int address, byte[] data, int size)
        {
            int i;
            byte[] buf;
            int datax;

            // Size must be a non-zero multiple of 4, and the address word-aligned and not below
            // LpcRamAddress; otherwise nothing is sent.
            if ((size % 4) != 0 || (address % 4) != 0 || size == 0 || address < LpcRamAddress)
                return false;
            fTxBuffer = (CString) ("W " + address + " " + size + "\r\n");
            if (!SimpleCommand())
                return false;
            datax = 0;
            buf = new byte[UuLines * UuLineSize];
            do
            {
                i = size;
                // Blocks are capped at 900 bytes: size 2000 goes out as 900, 900 and 200.
                if (i > UuLines * UuLineSize) i = UuLines * UuLineSize;
                Array.Copy(data, datax, buf, 0, i);
                if (!SendBlock(buf, i))
                    return false;
                datax += i;
                size -= i;
            } while (size > 0);

            return true;
        }

        /// <summary>
        /// Sends the read command and fills data in place through ReceiveBlock, block by block;
        /// data must already be at least size bytes long.
        /// </summary>
        public bool ReadMemory(int address, ref byte[] data, int size)
        {
            int i;
            byte[] buf;
            int datax;

            // Same alignment and size rules as WriteToRam, but without the lower address bound.
            if ((size % 4) != 0 || (address % 4) != 0 || size == 0)
                return false;
            fTxBuffer = (CString) ("R " + address + " " + size + "\r\n");
            if (!SimpleCommand())
                return false;
            datax = 0;
            buf = new byte[UuLines * UuLineSize];
            do
            {
                i = size;
                if (i > UuLines * UuLineSize)
                    i = UuLines * UuLineSize;
                if (!ReceiveBlock(ref buf, i))
                    return false;
                Array.Copy(buf, 0, data, datax, i);
                datax += i;
                size -= i;
            } while (size > 0);

            return true;
        }

        public bool PrepareSector(int startSector, int endSector)
        {
            fTxBuffer = (CString) ("P " + startSector + " " + endSector + "\r\n");
            return SimpleCommand();
        }

        /// <summary>
        /// Only the four listed sizes are accepted, with flashAddress on a 256-byte boundary and
        /// ramAddress word-aligned; anything else returns false without sending.
        /// </summary>
        public bool CopyRamToFlash(int flashAddress, int ramAddress, int size)
        {
            switch (size)
            {
                case 256:
                case 512:
                case 1024:
                case 4096:
                    if (flashAddress % 256 != 0 || ramAddress % 4 != 0)
                        return false;
                    fTxBuffer = (CString) ("C " + flashAddress + " " + ramAddress + " " + size + "\r\n");
                    return SimpleCommand();
                default:
                    return false;
            }
        }

        /// <summary>
        /// startAddress must be word-aligned; the mode goes out as its character, so Thumb at 0
        /// sends "G 0 T".
        /// </summary>
        public bool Go(int startAddress, StartMode mode)
        {
            if (startAddress % 4 != 0)
                return false;
            fTxBuffer = (CString) ("G " + startAddress + " " + (char) mode + "\r\n");
            return SimpleCommand();
        }

        public bool EraseSector(int startSector, int endSector)
        {
            fTxBuffer = (CString) ("E " + startSector + " " + endSector + "\r\n");
            return SimpleCommand();
        }

        /// <summary>
        /// A start sector of 0 is replaced by 1, so BlankCheck(0, 7) sends "I 1 7" and sector 0
        /// itself is never checked.
        /// </summary>
        public bool BlankCheck(int startSector, int endSector)
        {
            if (startSector == 0)
                startSector = 1;
            fTxBuffer = (CString) ("I " + startSector + " " + endSector + "\r\n");
            return SimpleCommand();
        }

        /// <summary>
        /// After the return code, the ID arrives as a separate line of varying length, read with
        /// ReceiveRaw(0) and parsed by ToInt; a line not starting with a digit gives false.
        /// </summary>
        public bool ReadPartId(ref int partId)
        {
            fTxBuffer = (CString) "J\r\n";
            if (!SimpleCommand())
                return false;
            if (!ReceiveRaw(0))
                return false;
            if (!IsDigit(fRxBuffer[0]))
                return false;
            partId = fRxBuffer.ToInt();
            return true;
        }

        public bool ReadBootVersion(ref int version)
        {
            fTxBuffer = (CString) "K\r\n";
            if (!SimpleCommand())
                return false;
            if (!ReceiveRaw(0))
                return false;
            if (!IsDigit(fRxBuffer[0]))
                return false;
            if (!IsDigit(fRxBuffer[3]))
                return false;
            // The two digits come on separate lines, minor first then major, and are packed as
            // major in the high nibble: "3\r\n1" gives 0x13.
            version = ((fRxBuffer[3] - 0x30) << 4) | (fRxBuffer[0] - 0x30);
            return true;
        }

        /// <summary>
        /// Needs word-aligned arguments. A range that starts inside the first LpcVectorSize bytes
        /// of flash is trimmed to start there, with the RAM address and size moved by the same
        /// amount: Compare(0, 0x40000200, 512) sends "M 64 1073742400 448".
        /// </summary>
        public bool Compare(int flashAddress, int ramAddress, int size)
        {
            if ((size % 4) != 0 || (flashAddress % 4) != 0 || (ramAddress % 4) != 0)
                return false;
            if (flashAddress < LpcVectorSize)
            {
                var d = LpcVectorSize - flashAddress;
                flashAddress = LpcVectorSize;
                ramAddress += d;
                size -= d;
            }

            fTxBuffer = (CString) ("M " + flashAddress + " " + ramAddress + " " + size + "\r\n");
            return SimpleCommand();
        }

        /// <summary>
        /// Sends fTxBuffer, skips the echo if it is enabled, and reads exactly three reply bytes,
        /// whose first must be a digit. ErrorCode is set on every such reply, so after a false
        /// return it still holds the device's code.
        /// </summary>
        protected bool SimpleCommand()
        {
            if (!Send())
                return false;
            if (!Receive(3))
                return false;
            if (!IsDigit(fRxBuffer[0]))
                return false;
            ErrorCode = (ReturnCode) (int) fRxBuffer;
            return ErrorCode == ReturnCode.CmdSuccess;
        }

        /// <summary>
        /// Sends up to 900 bytes as lines of up to 45, summing every byte. The sum then goes out as
        /// decimal text, followed by the echo (if enabled) and OK; a failed line stops the block at
        /// once.
        /// </summary>
        protected bool SendBlock(byte[] data, int size)
        {
            int crc, i, datax;
            byte[] buf;

            crc = 0;
            datax = 0;
            buf = new byte[UuLineSize];
            do
            {
                i = size;
                if (i > UuLineSize)
                    i = UuLineSize;
                Array.Copy(data, datax, buf, 0, i);
                if (!SendLine(buf, i))
                    return false;
                crc += LineCrc(buf, i);
                size -= i;
                datax += i;
            } while (size > 0);

            fTxBuffer = (CString) (crc + "\r\n");
            if (!Send())
                return false;

            return ReceiveMatch(OkReply);
        }

        /// <summary>
        /// Uuencodes up to 45 bytes into a fresh fTxBuffer: a length character, four characters per
        /// three bytes, CR LF and a zero byte. Bytes 01 02 03 split into the 6-bit values 0, 16, 8,
        /// 3 and encode as "`0(#". In echo mode the line must come back unchanged; otherwise a 50
        /// ms pause paces the lines.
        /// </summary>
        private bool SendLine(byte[] data, int size)
        {
            int j = 0, fullGroups, dataEnd, i, discrim;

            fullGroups = size / 3;
            dataEnd = size % 3;
            fTxBuffer = new CString(LpcBufferSize);
            fTxBuffer[j++] = UuEncode((byte) size);
            i = 0;

            for (; fullGroups > 0; fullGroups--)
            {
                discrim = data[i++];
                discrim <<= 8;
                discrim |= data[i++];
                discrim <<= 8;
                discrim |= data[i++];

                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 18) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 12) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 6) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) (discrim & 0x3f));
            }

            // A trailing one or two bytes are padded with zero bits into a full four-character
            // group, so 4 bytes give 8 data characters.
            if (dataEnd > 0)
            {
                discrim = data[i++];
                discrim <<= 8;
                if (dataEnd > 1) discrim |= data[i++];
                discrim <<= 8;
                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 18) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 12) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) ((discrim >> 6) & 0x3f));
                fTxBuffer[j++] = UuEncode((byte) (discrim & 0x3f));
            }

            fTxBuffer[j++] = 0x0D;
            fTxBuffer[j++] = 0x0A;
            fTxBuffer[j++] = 0;

            if (!Send())
                return false;

            if (fEnableEcho)
            {
                if (!ReceiveFixed(fTxBuffer))
                    return false;
            }
            else
                Thread.Sleep(50);

            return true;
        }

        /// <summary>
        /// Reverse of SendBlock: decodes lines into data and sums them, then reads the device's
        /// decimal checksum and answers OK only on a match. A mismatch returns false without
        /// sending anything.
        /// </summary>
        private bool ReceiveBlock(ref byte[] data, int size)
        {
            int crc, i, datax;
            byte[] buf;

            crc = 0;
            datax = 0;
            buf = new byte[UuLineSize];
            do
            {
                i = size;
                if (i > UuLineSize)
                    i = UuLineSize;
                if (!ReceiveLine(ref buf, i))
                    return false;
                Array.Copy(buf, 0, data, datax, i);
                crc += LineCrc(buf, i);
                size -= i;
                datax += i;
            } while (size > 0);

            // The checksum line is read at its exact expected length, the digits of the local sum
            // plus CR LF, so a sum of 12345 reads 7 bytes.
            if (!ReceiveRaw(GetDigits(crc) + 2))
                return false;
            if (!IsDigit(fRxBuffer[0]))
                return false;
            if (crc != fRxBuffer.ToInt())
                return false;
            fTxBuffer = OkReply;
            if (!Send())
                return false;
            if (fEnableEcho && !ReceiveFixed(OkReply))
                return false;
            return true;
        }

        /// <summary>
        /// Reads one line of exactly the length SendLine would produce for size bytes and decodes
        /// it into data from index 0. The line's length character must equal size.
        /// </summary>
        private bool ReceiveLine(ref byte[] data, int size)
        {
            int length, fullGroups, dataEnd, discrim, i, j;

            fullGroups = size / 3;
            dataEnd = size % 3;
            // Gives 4 characters per group, one more group for a remainder, and 3 for the length
            // character and CR LF: 45 bytes give 63, and 20 bytes give 6·4 + 4 + 3 = 31.
            length = fullGroups * 4;
            if (dataEnd > 0) length += 4;
            length += 3;
            if (!ReceiveRaw(length))
                return false;

            if (size != UuDecode(fRxBuffer[0]))
                return false;

            i = 1;
            j = 0;

            for (; fullGroups > 0; fullGroups--)
            {
                discrim = UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);

                data[j++] = (byte) ((discrim >> 16) & 0xff);
                data[j++] = (byte) ((discrim >> 8) & 0xff);
                data[j++] = (byte) (discrim & 0xff);
            }

            if (dataEnd > 0)
            {
                discrim = UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);
                discrim <<= 6;
                discrim |= UuDecode(fRxBuffer[i++]);

                data[j++] = (byte) ((discrim >> 16) & 0xff);

                if (dataEnd > 1) data[j++] = (byte) ((discrim >> 8) & 0xff);
            }

            return true;
        }

        /// <summary>
        /// Plain byte sum; a full block totals at most 900 × 255 = 229500, well inside an int.
        /// </summary>
        private static int LineCrc(byte[] data, int size)
        {
            int crc = 0;
            for (var i = 0; i < size; i++)
                crc += data[i];

            return crc;
        }

        /// <summary>
        /// Maps a 6-bit value to a printable character by adding 0x20, except 0, which becomes a
        /// backquote instead of a space.
        /// </summary>
        private static byte UuEncode(byte data)
        {
            return (byte) (data == 0 ? '`' : data + ' ');
        }

        private static byte UuDecode(byte data)
        {
            return (byte) (data == '`' ? 0 : data - ' ');
        }

        private static bool IsDigit(byte character)
        {
            return character >= 0x30 && character <= 0x39;
        }

        /// <summary>
        /// Counts decimal digits by repeated division, stopping when the quotient reaches 0, within
        /// ten steps for any int; 0 to 9 give 1, and 229500 gives 6.
        /// </summary>
        private static int GetDigits(int number)
        {
            for (int i = 1, j = 10; j > 0; i++)
            {
                number = number / 10;
                if (number == 0)
                    return i;
            }

            return 11;
        }

        /// <summary>
        /// Writes fTxBuffer.Length bytes, opening the port first if needed. A short write
        /// disconnects, so later commands fail until SetCom is called again.
        /// </summary>
        private bool Send()
        {
            if (!CheckConnect())
                return false;
            var actual = fTxBuffer.Length;
            if (port.Write((byte[]) fTxBuffer, actual) != actual)
            {
                Disconnect();
                Trace.WriteLine("LpcIsp Send: Can't write");
                return false;
            }

            return true;
        }

        /// <summary>
        /// In echo mode the device first repeats fTxBuffer, which is read and compared before
        /// reqSize reply bytes are read.
        /// </summary>
        private bool Receive(int reqSize)
        {
            if (fEnableEcho && !ReceiveFixed(fTxBuffer))
                return false;
            return ReceiveRaw(reqSize);
        }

        private bool ReceiveMatch(CString reply)
        {
            if (fEnableEcho && !ReceiveFixed(fTxBuffer))
                return false;
            return ReceiveFixed(reply);
        }

        /// <summary>
        /// Reads exactly as many bytes as reply holds, waiting up to RxTimeout, stores them in
        /// fRxBuffer and compares them with reply.
        /// </summary>
        private bool ReceiveFixed(CString reply)
        {
            var size = reply.Length;
            var responseBuf = new byte[LpcBufferSize];

            port.SetRxWait(RxTimeout);
            int rs = port.Read(responseBuf, size);
            if (rs != size)
            {
                Trace.WriteLine("LpcIsp: ReceiveFixed size don't match, RxSize = " + rs + "; Length = " + size);
                // On a short read, a second read of the same size is made and its bytes discarded
                // before returning false.
                port.Read(responseBuf, size);
                return false;
            }

            responseBuf[rs] = 0;
            fRxBuffer = new CString(responseBuf, rs);

            if (reply != fRxBuffer)
            {
                Trace.WriteLine("LpcIsp: ReceiveRaw reply don't match");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With reqSize above 0 it reads exactly that many bytes within RxTimeout, as ReceiveFixed
        /// does. With 0 it takes whatever arrives within RxLineTimeout, up to 127 bytes,
        /// zero-terminated, and fails only when nothing arrives.
        /// </summary>
        private bool ReceiveRaw(int reqSize)
        {
            int rs;
            var buf = new byte[LpcBufferSize];

            if (reqSize > 0)
            {
                port.SetRxWait(RxTimeout);
                rs = port.Read(buf, reqSize);
                if (rs != reqSize)
                {
                    Trace.WriteLine("LpcIsp: ReceiveRaw size don't match, RxSize = " + rs + "; ReqSize = " + reqSize);
                    port.Read(buf, reqSize);
                    return false;
                }

                fRxBuffer = new CString(buf, rs);
            }
            else
            {
                port.SetRxWait(RxLineTimeout);
                rs = port.Read(buf, LpcBufferSize - 1);
                if (rs == 0)
                {
                    Trace.WriteLine("LpcIsp: ReceiveRaw size = 0");
                    return false;
                }

                buf[rs] = 0;
                fRxBuffer = (CString) buf;
            }

            return true;
        }

        /// <summary>
        /// An open port returns true at once. Otherwise it finds the device ID from the settings
        /// matching the port's class, opens it, and sets 8 data bits, no parity, one stop bit, no
        /// handshake, DTR and RTS false, and a flushed non-waiting receive. A null port, an
        /// unmatched port and settings pair, or a failed lookup or open gives false.
        /// </summary>
        private bool CheckConnect()
        {
            int id = 0;
            if (port == null)
                return false;
            if (port != null && port.IsOpen())
                return true;

            // Types are compared exactly with GetType, so subclasses of these port or settings
            // classes fall through to the final else and fail.
            if (port.GetType() == typeof(UsbUart) && ComSettings.GetType() == typeof(UsbLocUartSettings))
            {
                var usbUart = (UsbUart) port;
                var comSettings = (UsbLocUartSettings) ComSettings;
                if (!usbUart.Locate(comSettings.LocId, ref id))
                {
                    Trace.WriteLine("LpcIsp: Can't locate by id = " + comSettings.LocId);
                    return false;
                }
            }
            else if (port.GetType() == typeof(UsbUart) && ComSettings.GetType() == typeof(UsbUartSettings))
            {
                var usbUart = (UsbUart) port;
                var comSettings = (UsbUartSettings) ComSettings;
                if (!usbUart.Locate(comSettings.DeviceName, ref id))
                {
                    Trace.WriteLine("LpcIsp: Can't locate by name = " + comSettings.DeviceName);
                    return false;
                }
            }
            else if (port.GetType() == typeof(ComUart) && ComSettings.GetType() == typeof(ComUartSettings))
            {
                var comSettings = (ComUartSettings) ComSettings;
                if (!ComUart.Locate(comSettings.PortName, ref id))
                {
                    Trace.WriteLine("LpcIsp: Can't locate by port = " + comSettings.PortName);
                    return false;
                }
            }
            else
                return false;

            if (!port.Open(id))
            {
                Trace.WriteLine("LpcIsp: Can't open");
                return false;
            }

            port.SetParameters(ComSettings.BaudRate, Parity.None, 8, StopBits.One, Handshake.None);
            port.Dtr = false;
            port.Rts = false;
            port.SetRxNowait();
            port.Flush();

            return true;
        }
    }
}
