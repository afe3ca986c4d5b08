/*
 * Wraps an IPacketAdapter and turns each scale operation into a command and reply exchange. Most
 * operations go through SendCommand, which calls Retransmission; Retransmission sends with Send,
 * reads the reply with Adapter.Receive, and retries failed exchanges. Block transfers follow one
 * order: set an address, move the data in chunks capped by the adapter's maximum read or write
 * size, then read the address back to confirm it moved by the exact byte count. Writes pass
 * through RetransmitWriteFragment, which keeps its attempt count in an instance field and resets
 * the device address before each retry. Dispose also disposes the adapter.
 */
using System;
using System.Threading.Tasks;
using Bat1.Config;
using Bat1.Connection;
using Bat1.Filesystem;
using Bat1.Utils;
using SpanDex;

namespace Bat1
{
    public abstract class BatDevice : IDisposable
    {
        /// <summary>
        /// Milliseconds to block after the power-off command is acknowledged.
        /// </summary>
        private const int DevicePowerOffTimeout = 3000;

        /// <summary>
        /// Shared limit for Retransmission and RetransmitWriteFragment; only Retransmission waits
        /// DelayBetweenRetransmissionAttempt milliseconds before a retry.
        /// </summary>
        private const int RetransmissionMaximumAttempts = 3;
        private const int DelayBetweenRetransmissionAttempt = 500;

        /// <summary>
        /// Shared state for RetransmitWriteFragment. It is reset to 0 for each fragment, so it only
        /// counts attempts for the current fragment.
        /// </summary>
        private int transmissionAttempt;

        public IPacketAdapter Adapter { get; protected set; }

        /// <summary>
        /// When true, WriteEeprom reads the written range back and compares it byte by byte; only
        /// subclasses can set it.
        /// </summary>
        public bool WriteVerification { get; protected set; }

        protected BatDevice(IPacketAdapter adapter)
        {
            Adapter = adapter;
        }

        public bool Check()
        {
            return GetDeviceVersion(out _);
        }

        public bool GetDeviceVersion(out Version version)
        {
            version = null;
            if (!SendCommand(CommandCode.Version, 0, out _, out var shortData, out _))
                return false;
            // High byte is the major part and low byte the minor part, e.g. 0x0704 becomes 7.4.
            version = new Version((int)shortData.Value >> 8, (int)shortData.Value & 0xFF);
            return true;
        }

        public bool DeviceIsOn(out bool powerOn)
        {
            powerOn = false;
            if (!SendCommand(CommandCode.GetStatus, 0, out _, out var shortData, out _))
                return false;
            powerOn = shortData.Value.ReadBoolFromUint32();
            return true;
        }

        public bool DevicePowerOff()
        {
            if (!SendCommand(CommandCode.PowerOff, 0, out _, out _, out _))
                return false;
            // Blocks the calling thread for the full delay; true is returned only after it ends.
            Task.Delay(DevicePowerOffTimeout).Wait();
            return true;
        }

        public bool ReloadConfiguration()
        {
            return SendCommand(CommandCode.Reload, 0, out _, out _, out _);
        }

        public bool GetTime(out DateTime dateTime)
        {
            dateTime = DateTime.MinValue;
            if (!SendCommand(CommandCode.GetTime, 0, out _, out var shortData, out _))
                return false;
            // The short reply is read as a signed timestamp, and SetTime sends the reverse
            // encoding.
            dateTime = ((int)shortData.Value).ConvertTimestamp();
            return true;
        }

        public bool SetTime(DateTime dateTime)
        {
            return SendCommand(CommandCode.SetTime, (uint)dateTime.EncodeToTimestamp(), out _, out _, out _);
        }

        public bool EnterToIsp(uint flashTimeout)
        {
            return SendCommand(CommandCode.InSystemProgramming, flashTimeout, out _, out _, out _);
        }

        /// <summary>
        /// The buffer is allocated before any check, so on failure the caller still gets a
        /// zero-filled array of the requested size. Example with size 2500 and MaxReadDataSize
        /// 1024: chunks are 1024, 1024 and 452 at offsets 0, 1024 and 2048. No address is sent
        /// between chunks, because the final GetAddress check expects the device to advance the
        /// address itself.
        /// </summary>
        public bool ReadEeprom(uint address, out byte[] buffer, int size)
        {
            buffer = new byte[size];

            if (Adapter == null)
                return false;

            if (!SendCommand(CommandCode.SetAddress, address, out _, out _, out _))
                return false;

            // Read first bytes
            var chunkSize = size > Adapter.MaxReadDataSize ? Adapter.MaxReadDataSize : size;
            var restOfSize = size;
            var completeChunkSize = 0;

            // Loop until memory is readed completely
            do
            {
                // The Read command's data is the number of bytes requested.
                if (!SendCommand(CommandCode.Read, (uint)chunkSize, out _, out _, out var receivedSpan))
                    return false;

                // Copy packet buffer to destination buffer
                Console.WriteLine($"{Adapter.MaxReadDataSize} :  {completeChunkSize}");
                // The destination offset then advances by the requested chunkSize, not by the
                // received length.
                Array.Copy(receivedSpan, 0, buffer, completeChunkSize, receivedSpan.Length);

                // Prepare for the next chunk
                completeChunkSize += chunkSize;
                restOfSize -= chunkSize;

                // Set chunk size for next iteration
                chunkSize = restOfSize > Adapter.MaxReadDataSize ? Adapter.MaxReadDataSize : restOfSize;
            } while (restOfSize > 0);

            if (!SendCommand(CommandCode.GetAddress, 0, out _, out var shortData, out _))
                return false;

            // The lifted comparison is false when no short data came back. The long cast keeps
            // address + size from wrapping; e.g. 0xFFFFFF00 + 0x200 does not become 0x100.
            return shortData == (long)address + size;
        }

        /// <summary>
        /// Uses the same chunking as ReadEeprom, limited by MaxWriteDataSize. The base address and
        /// offset are passed so a failed fragment can be rewritten at its own position. With size 0
        /// the do-while still sends one empty write.
        /// </summary>
        public bool WriteEeprom(uint address, byte[] buffer, int size)
        {
            if (Adapter == null)
                return false;

            // Set memory address
            if (!SendCommand(CommandCode.SetAddress, address, out _, out _, out _))
                return false;

            var chunkSize = size > Adapter.MaxWriteDataSize ? Adapter.MaxWriteDataSize : size;
            var restOfSize = size;
            var completeChunkSize = 0;

            // Loop until memory is writed completely
            do
            {
                // Retransmit packet if needed
                // Note: Data are written to EEPROM on controller (read and verified in device) automatically.
                if (!RetransmitWriteFragment(CommandCode.Write, buffer, completeChunkSize, chunkSize, address))
                    return false;

                // Prepare for the next chunk
                completeChunkSize += chunkSize;
                restOfSize -= chunkSize;

                // Set chunk size for next iteration
                chunkSize = restOfSize > Adapter.MaxWriteDataSize ? Adapter.MaxWriteDataSize : restOfSize;
            } while (restOfSize != 0);

            // The address read back must have advanced by exactly size, or the write counts as
            // failed.
            if (!CheckWriteAddress(address, size))
                return false;

            if (!WriteVerification)
                return true;

            // ReadEeprom sets the address again itself. Only the first size bytes of buffer are
            // compared, so a longer buffer is allowed.
            return ReadEeprom(address, out var verificationBuffer, size) && buffer.AsSpan(0, size).SequenceCompareTo(verificationBuffer) == 0;
        }

        /// <summary>
        /// Makes up to three WriteFragment attempts with no delay between them. After each failure
        /// it sends SetAddress to address + offset, so the retry overwrites the same region instead
        /// of continuing wherever the device stopped. For example, address 0x100 and offset 1024
        /// give 0x500.
        /// </summary>
        private bool RetransmitWriteFragment(CommandCode command, ReadOnlySpan<byte> buffer, int offset, int length, uint address)
        {
            transmissionAttempt = 0;
            var slice = buffer.Slice(offset, length);

            while (transmissionAttempt < RetransmissionMaximumAttempts)
            {
                var state = WriteFragment(command, slice);

                if (state == CommunicationState.Ok)
                    break;

                transmissionAttempt++;

                var newAddress = address + offset;

                if (!SendCommand(CommandCode.SetAddress, (uint)newAddress, out _, out _, out _))
                    return false;
            }

            // Reached only when the loop ended without a successful break.
            if (transmissionAttempt >= RetransmissionMaximumAttempts)
                return false;

            return true;
        }

        /// <summary>
        /// Shared by WriteEeprom and FileWrite; FileWrite passes address 0.
        /// </summary>
        private bool CheckWriteAddress(uint address, int size)
        {
            if (!SendCommand(CommandCode.GetAddress, 0, out _, out var shortData, out _))
            {
                // This should be normally: the value should be checked.
                // Additionally we need not retransmit if do not get the answer.
                // It is clear: what cannot be told it "yes" we take as "no".
                return false;
            }
            return shortData == (long)address + size;
        }

        protected bool DirectoryBegin(out int count)
        {
            count = 0;
            // On success, count is taken from the reply's short value; it stays 0 on failure.
            var success = SendCommand(CommandCode.DirectoryBegin, 0, out _, out var shortData, out _);
            if (success)
                count = (int)shortData.Value;
            return success;
        }

        protected bool DirectoryNext(out UsbDirectoryItem item)
        {
            item = null;
            if (Adapter == null)
                return false;

            if (!SendCommand(CommandCode.DirectoryNext, 0, out _, out _, out var buffer))
                return false;

            // The reply data must be exactly one directory item in size; otherwise false is
            // returned and item stays null.
            if (buffer.Length != UsbDirectoryItem.Size)
                return false;

            item = UsbDirectoryItem.Parse(buffer);

            return true;
        }

        protected bool FileOpen(int handle)
        {
            return SendCommand(CommandCode.FileOpen, (uint)handle, out _, out _, out _);
        }

        protected bool FileClose()
        {
            return SendCommand(CommandCode.FileClose, 0, out _, out _, out _);
        }

        /// <summary>
        /// Lengths are checked here, and the CommandFileCreate setters also reject characters
        /// outside the permitted set. The request is a prebuilt packet, so it bypasses SendCommand,
        /// and this method checks the reply command itself.
        /// </summary>
        protected bool FileCreate(string name, string note, ushort @class, out int handle)
        {
            handle = 0;
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (note == null)
                throw new ArgumentNullException(nameof(note));

            if (name.Length > Constants.FileNameLength)
                throw new ArgumentException($"File name too long. Maximum length is: {Constants.FileNameLength}", nameof(name));
            if (note.Length > Constants.FileNoteLength)
                throw new ArgumentException($"Note too long. Maximum length is: {Constants.FileNoteLength}", nameof(note));


            var command = new CommandFileCreate
            {
                Cmd = (uint)CommandCode.FileCreate,
                Class = @class, 
                Name = name, 
                Note = note
            };

            var creator = new SpanWriter(CommandFileCreate.Size);
            CommandFileCreate.Write(command, ref creator);

            // Null command and data make Send use Adapter.SendData with the prebuilt span.
            if (!Retransmission(null, null, creator.Span, out var readCommand, out var shortData, out _))
                return false;
            if ((readCommand.Value & Constants.UsbCmdReply) == 0)
                return false;
            // ~UsbCmdReply clears only the 0x80 reply bit, so a reply of 0x80 | code must leave
            // exactly the FileCreate code.
            if ((readCommand.Value & ~Constants.UsbCmdReply) != (byte)CommandCode.FileCreate)
                return false;
            handle = (int)shortData.Value;
            return true;
        }

        /// <summary>
        /// Same chunk loop as ReadEeprom, but it uses FileRead from address 0. It returns null
        /// instead of an array when there is no adapter, and the final address must equal size.
        /// </summary>
        protected bool FileRead(out byte[] buffer, int size)
        {
            buffer = null;
            if (Adapter == null)
                return false;

            // Set address as 0
            if (!SendCommand(CommandCode.SetAddress, 0, out _, out _, out _))
                return false;

            buffer = new byte[size];

            // Read first bytes
            var chunkSize = size > Adapter.MaxReadDataSize ? Adapter.MaxReadDataSize : size;
            var restOfSize = size;
            var completeChunkSize = 0;

            // Loop until memory is readed completely
            do
            {
                // Send command read and request chunk size, out received data
                if (!SendCommand(CommandCode.FileRead, (uint)chunkSize, out _, out _, out var receivedBuffer))
                    return false;

                // Copy received bit from received buffer to destination buffer
                Array.Copy(receivedBuffer, 0, buffer, completeChunkSize, receivedBuffer.Length);

                // Prepare for the next chunk
                completeChunkSize += chunkSize;
                restOfSize -= chunkSize;

                // Check value for the next chunk
                chunkSize = restOfSize > Adapter.MaxReadDataSize ? Adapter.MaxReadDataSize : restOfSize;
            } while (restOfSize != 0);

            if (!SendCommand(CommandCode.GetAddress, 0, out _, out var shortData, out _))
                return false;

            return shortData == size;
        }

        /// <summary>
        /// Makes a single attempt with no retry. The packet is a 4-byte command followed by the
        /// data, hence 4 + buffer.Length bytes. It returns a non-Ok receive state as is, and Error
        /// when sending fails or the reply does not echo the command with the reply flag set.
        /// </summary>
        protected CommunicationState WriteFragment(CommandCode writeCommand, ReadOnlySpan<byte> buffer)
        {
            if (buffer.Length > Adapter.MaxWriteDataSize)
                throw new ArgumentException(Properties.Resources.SizeTooBig, nameof(buffer));

            var command = new CommandWrite { Cmd = (byte)writeCommand };
            var sender = new SpanWriter(4 + buffer.Length);
            CommandWrite.Write(command, buffer, ref sender);

            int? readCommand = null;

            if (!Send(null, null, sender.Span))
                return CommunicationState.Error;

            var status = Adapter.Receive(out readCommand, out _, out _);
            if (status != CommunicationState.Ok)
                return status;

            // Check reply flag and command
            if ((readCommand.Value & Constants.UsbCmdReply) != 0
                && (readCommand.Value & ~Constants.UsbCmdReply) == (byte)writeCommand)
                return CommunicationState.Ok;

            return CommunicationState.Error;
        }

        /// <summary>
        /// Writes at address 0 with the FileWrite command. Unlike WriteEeprom, it never reads the
        /// data back, whatever WriteVerification is set to.
        /// </summary>
        protected bool FileWrite(byte[] buffer, int size)
        {
            // Check adapter
            if (Adapter == null)
                return false;

            if (!SendCommand(CommandCode.SetAddress, 0, out _, out _, out _))
                return false;

            // Prepare size to first calculation
            var chunkSize = size > Adapter.MaxWriteDataSize ? Adapter.MaxWriteDataSize : size;
            var restOfSize = size;
            var completeChunkSize = 0;

            do
            {
                // Retransmit packet if needed
                if (!RetransmitWriteFragment(CommandCode.FileWrite, buffer, completeChunkSize, chunkSize, 0))
                    return false;

                // Prapare for the next chunk
                completeChunkSize += chunkSize;
                restOfSize -= chunkSize;

				// Check value for the next chunk
                chunkSize = restOfSize > Adapter.MaxWriteDataSize ? Adapter.MaxWriteDataSize : restOfSize;
            } while (restOfSize != 0);

            return CheckWriteAddress(0, size);
        }
        
        public bool FormatFilesystem()
        {
            // The device receives UsbFormatMagic as the command's data word.
            return SendCommand(CommandCode.Format, Constants.UsbFormatMagic, out _, out _, out _);
        }

        /// <summary>
        /// Besides a successful exchange, the reply's command without the reply bit must match the
        /// sent command. This check runs only when both the reply command and the short data are
        /// present, so a reply without short data is accepted.
        /// </summary>
        protected bool SendCommand(CommandCode command, uint data, out int? readCommand, out uint? readShortData, out byte[] readData)
        {
            readCommand = null;
            readShortData = null;
            readData = null;

            if (Adapter == null)
                return false;

            return Retransmission(
                (byte)command, 
                data, 
                null, 
                out readCommand, 
                out readShortData, 
                out readData) 
                && (readShortData == null || readCommand == null || (readCommand.Value & ~Constants.UsbCmdReply) == (byte)command);
        }

        /// <summary>
        /// Recursion with attempt 0, 1 and 2 gives at most three sends. Only send failure, Error
        /// and IncorrectData (no reply in time) are retried. Any other non-success state returns
        /// false at once.
        /// </summary>
        private bool Retransmission(byte? sendCommand, uint? sendData, ReadOnlySpan<byte> bufferedSendData, out int? command, out uint? shortData, out byte[] data, int attempt = 0)
        {
            // Prepare for read 
            command = null;
            shortData = null;
            data = null;

            // If attempts is higher then maximum, then interrupt and return error state
            if (attempt >= RetransmissionMaximumAttempts)
                return false;

            // Wait short period for next attempt
            if (attempt > 0)
                Task.Delay(DelayBetweenRetransmissionAttempt).Wait();

            // Each recursive call resets and overwrites all three out values. After the last
            // attempt fails, the callers therefore see nulls.
            if (!Send(sendCommand, sendData, bufferedSendData))
                return Retransmission(sendCommand, sendData, bufferedSendData, out command, out shortData, out data, ++attempt);

            var state = Adapter.Receive(out command, out shortData, out data);
            if (state == CommunicationState.Error || state == CommunicationState.IncorrectData)
                return Retransmission(sendCommand, sendData, bufferedSendData, out command, out shortData, out data, ++attempt);

            return state == CommunicationState.Ok;
        }

        /// <summary>
        /// SendCommand always supplies both values and gets a short command; FileCreate and
        /// WriteFragment pass nulls to send a prebuilt buffer.
        /// </summary>
        private bool Send(byte? sendCommand, uint? sendData, ReadOnlySpan<byte> bufferedSendData)
        {
            if (sendCommand == null || sendData == null)
                return Adapter.SendData(bufferedSendData);
            else
                return Adapter.Send(sendCommand.Value, sendData.Value);
        }

        /// <summary>
        /// The adapter is disposed only on an explicit Dispose call. The finalizer passes false and
        /// leaves the managed adapter alone.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Adapter?.Dispose();
        }

        ~BatDevice()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running again after explicit disposal.
            GC.SuppressFinalize(this);
        }
    }
}
