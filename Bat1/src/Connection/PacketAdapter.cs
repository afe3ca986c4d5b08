/*
 * Sends and receives framed packets over a USB serial port that is located and opened on first
 * use. Every public transfer first calls CheckConnect, which reuses an open port or finds the
 * device, opens it and applies Parameters. A failed write drops the port, so the next call
 * reconnects. Commands go out as eight-byte short packets and payloads as data packets made of a
 * header, the bytes and a trailer. Receive reads one byte to pick the packet kind, then reads the
 * rest with a shorter wait and checks markers, lengths and the complemented-sum checksum. Sending
 * and receiving reuse one buffer, so calls must not overlap.
 */
using SpanDex;
using System;
using System.IO.Ports;

namespace Bat1.Connection
{
    /// <summary>
    /// Реализует отправку и приём кадров через USB UART. Отвечает
    /// за проверку целостности при передаче данных.
    /// </summary>
    public sealed class PacketAdapter : IPacketAdapter
    {
        /// <summary>
        /// These values reach the port only when CheckConnect opens it, so changes take effect at
        /// the next reconnect.
        /// </summary>
        public UartSettings Parameters { set; get; } = new UartSettings();
        public string UsbDevice { get; set; } = new String((char)0, 80);
        /// <summary>
        /// Null whenever no port is open; Disconnect sets it back to null, and failed writes call
        /// Disconnect.
        /// </summary>
        private UsbUart connectionPort = null;

        const int FlushDataSize = 1024;
        const int PacketMaxData = 1024;

        private const int Scale7BaudRate = 38400;
        private const int Scale8BaudRate = 1152000;
        private const int Scale7UsbDatasize = 128;
        /// <summary>
        /// 6 + 1024 + 2 = 1032 bytes, enough for the largest outgoing data packet. It also holds
        /// incoming short packets and trailers.
        /// </summary>
        private readonly byte[] buffer = new byte[DataPacketUtils.CPKT_PACKET_SIZE(PacketMaxData)];

        private const string UsbDeviceName = "SYVILIN BAT1 Poultry Scale";
        private const string UsbDutchmanName = "FlexScale";

        public enum PacketType
        {
            /// <summary>
            /// Reported as the command of every received data packet. It is above 0xFF, so it can
            /// never equal a one-byte short-packet command.
            /// </summary>
            DataMessage = 0x8000
        };

        public PacketAdapter()
        {
            // RxTimeout is the wait for a packet's first byte, RxPacketTimeout the wait for its
            // remaining bytes, and RxIntercharacterTimeout the wait while draining stray input.
            RxTimeout = 2000;
            RxIntercharacterTimeout = 50;
            RxPacketTimeout = 1000;
            Parameters.BaudRate = Scale8BaudRate;
            Parameters.Bits = 8;
            Parameters.StopBits = StopBits.One;
            Parameters.Parity = Parity.None;
            Parameters.Handshake = Handshake.None;

            UsbDevice = "?";
            connectionPort = null;
        }

        /// <summary>
        /// The new rate is applied only when CheckConnect next opens a port, so an already open
        /// port keeps its old rate until Disconnect.
        /// </summary>
        public void DowngradeCommunicationSpeed()
        {
            Parameters.BaudRate = Scale7BaudRate;
            Constants.UsbMaxData = Scale7UsbDatasize;
        }

        public int MaxReadDataSize => Constants.UsbMaxData;

        public int MaxWriteDataSize => Constants.UsbWriteSize;

        /// <summary>
        /// Gets and sets serial port timeout setting.
        /// </summary>
        public int RxTimeout
            { set; get; }

        /// <summary>
        /// Gets and sets serial port timeout setting between characters.
        /// </summary>
        public int RxIntercharacterTimeout
            { set; get; }

        /// <summary>
        /// Gets and sets serial port timeout setting between characters,
        /// when packet data transfer is performed.
        /// </summary>
        public int RxPacketTimeout
            { set; get; }

        /// <summary>
        /// Builds an eight-byte short packet from the low byte of command and the four data bytes,
        /// checksums it and writes it. Returns false when no port can be opened or when fewer bytes
        /// were written; in the second case the port is closed.
        /// </summary>
        public bool Send(int command, uint data)
        {
            bool result = CheckConnect();
            if (result == false) return false;

            connectionPort.Flush();

            ShortPacket pack = new ShortPacket();
            pack.Start = DataPacketUtils.CPKT_SHORT_START;
            pack.Cmd = (byte)command;
            pack.Data = data;
            pack.End = DataPacketUtils.CPKT_SHORT_END;
            // The checksum must be set after Cmd and Data because it is computed from them.
            pack.Crc = CalcCrc(ref pack);

            var writer = new SpanWriter(ShortPacket.Size);
            ShortPacket.Write(pack, ref writer);
            var bytes = writer.ToArray();
            int count = connectionPort.Write(bytes, bytes.Length);
            if (count != bytes.Length)
            {
                Disconnect();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lays out header, payload and trailer one after another in the shared buffer and writes
        /// them in one call. A payload longer than the 1024 bytes left for it makes Array.Copy
        /// throw. The length is cast to ushort for both size fields.
        /// </summary>
        public bool SendData(ReadOnlySpan<byte> data)
        {
            bool result = CheckConnect();
            if (result == false) return false;

            DataPacketStart dpkt = new DataPacketStart();
            dpkt.Start = DataPacketUtils.CPKT_DATA_START;
            dpkt.Size1 = (ushort)data.Length;
            dpkt.Size2 = (ushort)data.Length;
            dpkt.Header = DataPacketUtils.CPKT_DATA_START;

            DataPacketEnd dpke = new DataPacketEnd();
            // Only the payload bytes feed this checksum; the header is not included.
            dpke.Crc = CalcCrc(data);  // Data u CRC
            dpke.End = DataPacketUtils.CPKT_DATA_END;

            var writer = new SpanWriter(DataPacketStart.Size);
            DataPacketStart.Write(dpkt, ref writer);
            var bytes = writer.ToArray();
            Array.Copy(bytes, buffer, bytes.Length);
            Array.Copy(data.ToArray(), 0, buffer, bytes.Length, data.Length);

            var writer2 = new SpanWriter(DataPacketEnd.Size);
            DataPacketEnd.Write(dpke, ref writer2);
            var bytes2 = writer2.ToArray();
            Array.Copy(bytes2, 0, buffer, bytes.Length + data.Length, bytes2.Length);

            // For example, a 3-byte payload writes 11 bytes starting at buffer[0].
            int length = DataPacketUtils.CPKT_PACKET_SIZE(data.Length);
            connectionPort.Flush();
            int count = connectionPort.Write(buffer, length);
            if (count != length)
            {
                Disconnect();
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Reads one packet. A short packet fills command and shortData; a data packet fills data
        /// and sets command to DataMessage, leaving the unused outputs null. No port gives
        /// NotConnect, no first byte within RxTimeout gives IncorrectData, and other faults give
        /// Error.
        /// </summary>
        public CommunicationState Receive(out int? command, out uint? shortData, out byte[] data)
        {
            command = null;
            shortData = null;
            data = null;

            bool result = CheckConnect();
            if (result == false) return CommunicationState.NotConnect;

            var state = CheckPacketType(out var data0);
            if (state != CommunicationState.Ok) return state;

            // CheckPacketType has already rejected every other first byte, so anything that is not
            // a short start here is a data start.
            if (data0 == DataPacketUtils.CPKT_SHORT_START)
            {
                return ReceiveShortPacket(out command, out shortData);
            }
            else
            {
                return ReceiveLongPacket(out command, out data);
            }
        }

        /// <summary>
        /// Waits up to RxTimeout for one byte and leaves it in buffer[0] for the packet parsers. An
        /// unknown first byte means the stream is out of step, so pending input is drained before
        /// Error is returned.
        /// </summary>
        CommunicationState CheckPacketType(out byte packetType)
        {
            packetType = 0;
            connectionPort.SetRxWait(RxTimeout);

            int length = 1;
            int count = connectionPort.Read(buffer, length);
            if (count != length) {
                return CommunicationState.IncorrectData;
            }
            packetType = buffer[0];

            if (packetType != DataPacketUtils.CPKT_SHORT_START)
            {
                if (packetType != DataPacketUtils.CPKT_DATA_START)
                {
                    // removing data from UART
                    FlushRxChars();
                    return CommunicationState.Error;
                }
            }

            // The wait shrinks to RxPacketTimeout only after a valid start byte, for the rest of
            // the packet.
            connectionPort.SetRxWait(RxPacketTimeout);

            return CommunicationState.Ok;            
        }

        CommunicationState ReceiveShortPacket(out int? command, out uint? shortData)
        {
            command = null;
            shortData = null;

            // The seven bytes of the eight-byte short packet that follow the start byte.
            int length = 7;
            var rx = new byte[length];
            int count = connectionPort.Read(rx, length);
            if (count != length)
                return CommunicationState.Error;

            // Copying them from index 1, behind the start byte already in buffer[0], lets
            // ShortPacket.Parse read the whole frame.
            Array.Copy(rx, 0, buffer, 1, count);
            var pkt = ShortPacket.Parse(buffer);

            if (pkt.End != DataPacketUtils.CPKT_SHORT_END)
                return CommunicationState.Error;

            // Vypocitame CRC - inverzny Checksum
            if (pkt.Crc != CalcCrc(ref pkt))
                return CommunicationState.Error;

            // Ak je to kratky paket
            command = pkt.Cmd;
            shortData = pkt.Data;

            return CommunicationState.Ok;
        }

        /// <summary>
        /// Reads the five header bytes after the start byte, then exactly Size1 payload bytes into
        /// a new array, then the two-byte trailer into buffer[0..1]. data is set back to null on
        /// any later failure, so callers never see a partial payload.
        /// </summary>
        CommunicationState ReceiveLongPacket(out int? command, out byte[] data)
        {
            command = null;
            data = null;

            int length = 5;
            var rx = new byte[length];
            int count = connectionPort.Read(rx, length);
            if (count != length)
                return CommunicationState.Error;

            Array.Copy(rx, 0, buffer, 1, count);
            var pkt = DataPacketStart.Parse(buffer);

            // The header byte must equal the data start marker, which is what SendData writes
            // there.
            if (pkt.Header != DataPacketUtils.CPKT_DATA_START || pkt.Size1 != pkt.Size2)
                return CommunicationState.Error;

            // Read data
            length = pkt.Size1;
            // The payload gets its own array, so incoming packets are not limited by the 1032-byte
            // buffer. A Size1 of 0 gives an empty array.
            data = new byte[length];

            count = connectionPort.Read(data, length);
            if (count != length)
            {
                data = null;
                return CommunicationState.Error;
            }

            // Read CRC
            length = DataPacketEnd.Size;
            count = connectionPort.Read(buffer, length);
            if (count != length)
            {
                data = null;
                return CommunicationState.Error;
            }

            DataPacketEnd endpkt = DataPacketEnd.Parse(buffer);
            if (endpkt.End != DataPacketUtils.CPKT_DATA_END)
            {
                data = null;
                return CommunicationState.Error;
            }

            // CRC
            var crc = CalcCrc(data);
            if (endpkt.Crc != crc)
            {
                data = null;
                return CommunicationState.Error;
            }

            command = (int)PacketType.DataMessage;
            return CommunicationState.Ok;
        }

        public bool GetIsOpen()
        {
            bool result;
            if (connectionPort != null)
                result = connectionPort.IsOpen();
            else
                result = false;
            return result;
        }

        /// <summary>
        /// Odstránuje chybu kedy v UART-e ostanú data a protokol padne pri
        /// ďalšom čítaní.
        /// </summary>
        void FlushRxChars()
        {
            // Reads single bytes with the short inter-character wait until a read returns nothing
            // or 1024 bytes have been dropped. The wait is left at that value, and the next
            // CheckPacketType sets its own.
            byte[] buf = new byte[1];
            connectionPort.SetRxWait(RxIntercharacterTimeout);
            for (int i=0; i < FlushDataSize; i++)
            {
                if (connectionPort.Read(buf, 1) == 0)
                    return;
            }
        }

        /// <summary>
        /// Returns at once if a port is already open. Otherwise it tries the primary device name,
        /// then the alternative, and UsbDevice records the name found, or "?" when neither is
        /// found. The located id is opened, set from Parameters, given DTR/RTS levels and no-wait
        /// reads, and flushed before being kept.
        /// </summary>
        public bool CheckConnect()
        {
            UsbUart uart;
            if (connectionPort != null && connectionPort.IsOpen())
                    return true;

            int id = 0;
            uart = new UsbUart();
            UsbDevice = UsbDeviceName;

            if (!uart.Locate(UsbDevice, ref id))
            {
                UsbDevice = UsbDutchmanName;
                if (!uart.Locate(UsbDevice, ref id))
                {
                    UsbDevice = "?";
                    uart.Dispose();
                    uart = null;
                    return false;
                }
            }

            bool connected = uart.Open(id);
            if (!connected)
            {
                uart.Dispose();
                uart = null;
                return false;
            }

            uart.SetParameters(Parameters.BaudRate, Parameters.Parity,
                Parameters.Bits, Parameters.StopBits, Parameters.Handshake);

            // The Uart setters negate what they are given, so true is passed to SetDtr and SetRts
            // here.
            uart.Dtr = false;
            uart.Rts = false;
            uart.SetRxNowait(); // inter-character delay 0=no wait
            uart.Flush();

            connectionPort = uart;
            return true;
        }

        /// <summary>
        /// After the first call the field is null, so further calls only reassign null. The next
        /// CheckConnect opens a new port.
        /// </summary>
        public void Disconnect()
        {
            if (connectionPort != null)
                connectionPort.Dispose();

            connectionPort = null;
        }

        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Short packets are checksummed over command and data only: Cmd is the starting sum and
        /// the four bytes of Data are added to it. For example, Cmd 0x02 with Data 0 sums to 0x02,
        /// which complements to 0xFD.
        /// </summary>
        public static byte CalcCrc(ref ShortPacket packet)
        {
            if (packet == null) throw new ArgumentNullException(nameof(packet));
            return CalcCrc(BitConverter.GetBytes(packet.Data), packet.Cmd);
        }

        /// <summary>
        /// Adds the bytes modulo 256 and returns the bitwise complement. For example, 0x10 and 0x20
        /// from 0 sum to 0x30, giving 0xCF. Empty data returns the complement of initialValue,
        /// which is 0xFF for the default.
        /// </summary>
        public static byte CalcCrc(ReadOnlySpan<byte> data, byte initialValue = 0)
        {
            byte crc = initialValue;

            foreach (var b in data)
            {
                crc += b;
            }

            return (byte)(~crc);
        }
    }
}
