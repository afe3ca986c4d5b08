/*
 * Binary record types for diagnostic data. Each type has a fixed Size and a static Read and Write
 * pair that consume or produce exactly that many bytes, in the same field order. Multi-byte values
 * are little-endian, and padding bytes are skipped on read and written as zero. AccuStatLogger
 * holds a fixed array of AccuStat records and moves all of them in index order. SerialInfo adds a
 * firmware-dependent validity test.
 */
using System;
using System.Linq;

using SpanDex;
using Bat1.Utils;

namespace Bat1.Diagnostic
{
    /// <summary>
    /// Sixteen-byte record of eight little-endian UInt16 values, read and written in declaration
    /// order.
    /// </summary>
    public class Accumulator
    {
        internal const int Size = 16;

        public UInt16 Range { get; internal set; }
        public UInt16 UMax { get; internal set; }
        public UInt16 UMid { get; internal set; }
        public UInt16 UMin { get; internal set; }
        public UInt16 UWarn { get; internal set; }
        public UInt16 ChargeTime { get; internal set; }
        public UInt16 DischargeTime { get; internal set; }
        /// <summary>
        /// CheckSum is carried through Read and Write exactly as stored; nothing here computes or
        /// checks it.
        /// </summary>
        internal ushort CheckSum { get; set; }

        internal static Accumulator Read(ref SpanReader reader)
        {
            return new Accumulator()
            {
                Range = reader.ReadUInt16LittleEndian(),
                UMax = reader.ReadUInt16LittleEndian(),
                UMid = reader.ReadUInt16LittleEndian(),
                UMin = reader.ReadUInt16LittleEndian(),
                UWarn = reader.ReadUInt16LittleEndian(),
                ChargeTime = reader.ReadUInt16LittleEndian(),
                DischargeTime = reader.ReadUInt16LittleEndian(),
                CheckSum = reader.ReadUInt16LittleEndian(),
            };
        }

        internal static void Write(Accumulator self, ref SpanWriter writer)
        {
            writer.WriteUInt16LittleEndian(self.Range);
            writer.WriteUInt16LittleEndian(self.UMax);
            writer.WriteUInt16LittleEndian(self.UMid);
            writer.WriteUInt16LittleEndian(self.UMin);
            writer.WriteUInt16LittleEndian(self.UWarn);
            writer.WriteUInt16LittleEndian(self.ChargeTime);
            writer.WriteUInt16LittleEndian(self.DischargeTime);
            writer.WriteUInt16LittleEndian(self.CheckSum);
        }
    }

    /// <summary>
    /// Four-byte record: Time, then Voltage, each a little-endian UInt16.
    /// </summary>
    public class AccuStat
    {
        internal const int Size = 4;

        public UInt16 Time { get; internal set; }
        public UInt16 Voltage { get; internal set; }

        internal static AccuStat Read(ref SpanReader reader)
        {
            return new AccuStat()
            {
                Time = reader.ReadUInt16LittleEndian(),
                Voltage = reader.ReadUInt16LittleEndian(),
            };
        }

        internal static void Write(AccuStat self, ref SpanWriter writer)
        {
            writer.WriteUInt16LittleEndian(self.Time);
            writer.WriteUInt16LittleEndian(self.Voltage);
        }
    }

    /// <summary>
    /// Fixed-length log of DataItemsMax AccuStat slots, with Size counting four bytes per slot.
    /// </summary>
    public class AccuStatLogger
    {
        internal const int DataItemsMax = Constants.AccuLoggerSize;
        internal const int Size = AccuStat.Size * AccuStatLogger.DataItemsMax;
        /// <summary>
        /// Slots stay null until Read or SetRecord fills them.
        /// </summary>
        private readonly AccuStat[] records = new AccuStat[AccuStatLogger.DataItemsMax];

        /// <summary>
        /// Array.Clone is shallow: callers get a new array that shares the AccuStat objects, so
        /// replacing its elements leaves the logger unchanged.
        /// </summary>
        public AccuStat[] GetRecords() => (records.Clone() as AccuStat[]);

        /// <summary>
        /// An index outside the array is ignored, with no exception.
        /// </summary>
        public void SetRecord(int index, AccuStat record)
        {
            if (index < 0 || index >= this.records.Length)
                return;

            this.records[index] = record;
        }

        /// <summary>
        /// Reads DataItemsMax records back to back, which consumes exactly Size bytes.
        /// </summary>
        internal static AccuStatLogger Read(ref SpanReader reader)
        {
            var result = new AccuStatLogger();

            for (int i = 0; i < DataItemsMax; i++)
            {
                result.SetRecord(i, AccuStat.Read(ref reader));
            }

            return result;
        }

        /// <summary>
        /// Writes every slot in index order, mirroring Read.
        /// </summary>
        internal static void Write(AccuStatLogger self, ref SpanWriter writer)
        {
            foreach (var item in self.GetRecords())
            {
                AccuStat.Write(item, ref writer);
            }
        }
    }

    /// <summary>
    /// Sixteen bytes: Offset, Factor and Range as little-endian Int32 values (12 bytes), a UInt16
    /// CheckSum, the Inversion byte and one padding byte.
    /// </summary>
    public class Calibration
    {
        internal const int Size = 16;

        public int Offset { get; internal set; }
        public int Factor { get; internal set; }
        public int Range { get; internal set; }
        public UInt16 CheckSum { get; internal set; }
        public byte Inversion { get; internal set; }

        internal static Calibration Read(ref SpanReader reader)
        {
            Calibration result = new Calibration()
            {
                Offset = reader.ReadInt32LittleEndian(),
                Factor = reader.ReadInt32LittleEndian(),
                Range = reader.ReadInt32LittleEndian(),
                CheckSum = reader.ReadUInt16LittleEndian(),
                Inversion = reader.ReadByte()
            };

            // Skips the padding byte so the reader advances the full 16 bytes.
            reader.ReadByte();
            return result;
        }

        internal static void Write(Calibration self, ref SpanWriter writer)
        {
            writer.WriteInt32LittleEndian(self.Offset);
            writer.WriteInt32LittleEndian(self.Factor);
            writer.WriteInt32LittleEndian(self.Range);
            writer.WriteUInt16LittleEndian(self.CheckSum);
            writer.WriteByte(self.Inversion);
            // Writes the padding as zero to keep the record at 16 bytes.
            writer.WriteByte(0);
        }
    }

    /// <summary>
    /// Twelve bytes: a raw UInt32 timestamp, a UInt32 Address and two UInt16 fields.
    /// </summary>
    public class ExceptionInfo
    {
        /// <summary>
        /// Read and Write move this raw stamp, so a read followed by a write reproduces the stored
        /// bytes without passing through DateTime.
        /// </summary>
        private UInt32 timeStamp;

        internal const int Size = 12;
        public DateTime TimeStamp
        {
            get => this.timeStamp.ConvertTimestamp();
            // The encoded value is cast to UInt32, which in the default unchecked context keeps
            // its low 32 bits.
            set => this.timeStamp = (UInt32)value.EncodeToTimestamp();
        }
        public UInt32 Address { get; internal set; }
        public UInt16 Type { get; internal set; }
        public UInt16 Status { get; internal set; }

        /// <summary>
        /// Reads the first Size bytes of data; any bytes after them are left unread.
        /// </summary>
        internal static ExceptionInfo Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static ExceptionInfo Read(ref SpanReader reader)
        {
            return new ExceptionInfo()
            {
                timeStamp = reader.ReadUInt32LittleEndian(),
                Address = reader.ReadUInt32LittleEndian(),
                Type = reader.ReadUInt16LittleEndian(),
                Status = reader.ReadUInt16LittleEndian(),
            };
        }

        internal static void Write(ExceptionInfo self, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.timeStamp);
            writer.WriteUInt32LittleEndian(self.Address);
            writer.WriteUInt16LittleEndian(self.Type);
            writer.WriteUInt16LittleEndian(self.Status);
        }
    }

    /// <summary>
    /// Twenty-four bytes: a 64-bit serial number stored as two 32-bit words, followed by a 16-byte
    /// cloud id.
    /// </summary>
    public class SerialInfo
    {
        internal const int Size = 24;

        public UInt64 SerialNumber { get; internal set; }
        public Guid CloudId { get; internal set; }
        /// <summary>
        /// Each access builds a new instance with a zero serial and an empty Guid, and IsValid
        /// rejects it for any version.
        /// </summary>
        public static SerialInfo Empty => new SerialInfo()
        {
            SerialNumber = 0,
            CloudId = Guid.Empty
        };

        /// <summary>
        /// Valid only for firmware 8.0.5 or later, a serial other than 0 or UInt64.MaxValue, and a
        /// non-empty CloudId. A null version throws.
        /// </summary>
        internal bool IsValid(Version fwVersion)
        {
            if (fwVersion == null)
                throw new ArgumentNullException(nameof(fwVersion));

            // Example: 7.9 and 8.0.4 fail, while 8.0.5 and 8.1.0 pass. A two-part version such as
            // 8.0 has Build -1 and also fails.
            if (fwVersion.Major < 8 || (fwVersion.Major == 8 && fwVersion.Minor == 0 && fwVersion.Build < 5))
                return false;

            if (this.SerialNumber == 0 || this.SerialNumber == UInt64.MaxValue)
                return false;

            return !this.CloudId.Equals(Guid.Empty);
        }

        internal static SerialInfo Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static SerialInfo Read(ref SpanReader reader)
        {
            UInt32 part1 = reader.ReadUInt32LittleEndian();
            UInt32 part2 = reader.ReadUInt32LittleEndian();
            // The first word is the high half: words 0x00000001 then 0x00000002 give
            // 0x0000000100000002. Each word is little-endian, but the words come in high-then-low
            // order.
            UInt64 serialValue = ((UInt64)part1 << 32) + part2;
            // new Guid(byte[]) uses .NET's mixed byte order, and Write uses ToByteArray, which
            // applies the same order, so the 16 bytes round-trip unchanged.
            byte[] cloudId = reader.ReadSpan(16).ToArray();
            return new SerialInfo()
            {
                SerialNumber = serialValue,
                CloudId = new Guid(cloudId)
            };
        }

        internal static void Write(SerialInfo self, ref SpanWriter writer)
        {
            // Splits the serial back into the high and low halves, in the order Read expects.
            writer.WriteUInt32LittleEndian((UInt32)(self.SerialNumber >> 32));
            writer.WriteUInt32LittleEndian((UInt32)(self.SerialNumber & 0xffffffff));
            writer.WriteSpan(self.CloudId.ToByteArray());
        }
    }

    /// <summary>
    /// Eight bytes: a raw UInt32 timestamp and a UInt32 Status. The raw stamp is handled the same
    /// way as in ExceptionInfo.
    /// </summary>
    public class WatchdogInfo
    {
        private uint timeStamp;

        internal const int Size = 8;

        public DateTime TimeStamp
        {
            get => this.timeStamp.ConvertTimestamp();
            set => this.timeStamp = (uint)value.EncodeToTimestamp();
        }
        public uint Status { get; internal set; }

        internal static WatchdogInfo Parse(ReadOnlySpan<byte> data)
        {
            var reader = new SpanReader(data);
            return Read(ref reader);
        }

        internal static WatchdogInfo Read(ref SpanReader reader)
        {
            return new WatchdogInfo()
            {
                timeStamp = reader.ReadUInt32LittleEndian(),
                Status = reader.ReadUInt32LittleEndian()
            };
        }

        internal static void Write(WatchdogInfo self, ref SpanWriter writer)
        {
            writer.WriteUInt32LittleEndian(self.timeStamp);
            writer.WriteUInt32LittleEndian(self.Status);
        }
    }
}
