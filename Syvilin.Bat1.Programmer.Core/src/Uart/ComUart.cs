/*
 * Drives a Windows serial port through kernel32 calls on a raw int handle, where -1 in MHandle
 * means closed and makes every instance method do nothing or return 0 or false. Locate turns a
 * name like "COM7" into port number 7, Access probes whether a port can be opened, and Open
 * replaces any handle already held. Read and Write are synchronous and return the byte count
 * actually transferred. SetRxNowait and SetRxWait choose between immediate and time-limited reads,
 * and SetParameters rewrites line format and flow control on the open port.
 */
using System;
using System.IO.Ports;
using System.Runtime.InteropServices;
namespace Syvilin.Bat1.Programmer.Core.Uart
{
    public class ComUart : global::Bat1.Connection.Uart
    {
        /// <summary>
        /// -1 equals INVALID_HANDLE_VALUE, so a new object starts closed.
        /// </summary>
        private int MHandle = -1;
        private const int MinComNumber = 1;
        private const int MaxComNumber = 99;

        /// <summary>
        /// Needs an exact upper-case "COM" prefix and a number from 1 to 99 after it; "COM100" and
        /// "com3" return false, and identifier is only written on success. A null or blank name
        /// throws.
        /// </summary>
        public static bool Locate(string name, ref int identifier)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (name.Length < 4)
            {
                return false;
            }

            if (name.Substring(0, 3) != "COM")
            {
                return false;
            }

            if (!int.TryParse(name.Substring(3, name.Length - 3), out int port))
            {
                return false;
            }

            if (port < MinComNumber || port > MaxComNumber)
            {
                return false;
            }

            identifier = port;

            return true;
        }

        /// <summary>
        /// Opens with share mode 0 and closes at once, so it returns false both for a missing port
        /// and for one another handle already holds.
        /// </summary>
        public static bool Access(int identifier)
        {
            // The \\.\ device prefix lets port names from COM10 upward be opened as well as COM1
            // to COM9.
            int handle = NativeMethods.CreateFile(ComName("COM" + identifier), NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0, 0, NativeMethods.OPEN_EXISTING, 0, 0);

            if (handle == NativeMethods.INVALID_HANDLE_VALUE)
            {
                return false;
            }

            NativeMethods.CloseHandle(handle);

            return true;
        }

        public override bool Open(int identifier)
        {
            // Closing first releases a handle from an earlier Open before MHandle is overwritten.
            Close();

            string name = ComName("COM" + identifier);

            MHandle = NativeMethods.CreateFile(name, NativeMethods.GENERIC_READ | NativeMethods.GENERIC_WRITE, 0, 0, NativeMethods.OPEN_EXISTING, 0, 0);

            return (MHandle != NativeMethods.INVALID_HANDLE_VALUE);
        }

        public override void Close()
        {
            if (MHandle == NativeMethods.INVALID_HANDLE_VALUE)
            {
                return;
            }
            NativeMethods.CloseHandle(MHandle);
            MHandle = NativeMethods.INVALID_HANDLE_VALUE;
        }

        public override int Write(byte[] data, int length)
        {
            if (!IsOpen())
            {
                return 0;
            }

            // No overlapped structure is passed, so the call blocks; once either SetRx method has
            // run, the write limit is 1 ms per byte plus 2000 ms, so n can be below length.
            if (!NativeMethods.WriteFile(MHandle, data, length, out int n, 0))
            {
                return 0;
            }

            return n;
        }

        public override int Read(byte[] data, int length)
        {
            if (!IsOpen())
            {
                return 0;
            }

            // May return fewer bytes than asked, and with SetRxNowait can return 0 at once when
            // nothing has arrived.
            if (!NativeMethods.ReadFile(MHandle, data, length, out int n, 0))
            {
                return 0;
            }

            return n;
        }

        public override void Flush()
        {
            if (!IsOpen())
            {
                return;
            }
            // Discards both unsent output and unread input.
            NativeMethods.PurgeComm(MHandle, NativeMethods.PURGE_TXCLEAR | NativeMethods.PURGE_RXCLEAR);
        }

        public override void SetRxNowait()
        {
            if (!IsOpen())
            {
                return;
            }

            NativeMethods.Commtimeouts to;

            to.WriteTotalTimeoutMultiplier = 1;
            to.WriteTotalTimeoutConstant = 2000;
            // An interval of uint.MaxValue with both read totals at zero makes ReadFile return
            // immediately with whatever is already buffered.
            to.ReadIntervalTimeout = uint.MaxValue;
            to.ReadTotalTimeoutMultiplier = 0;
            to.ReadTotalTimeoutConstant = 0;

            NativeMethods.SetCommTimeouts(MHandle, ref to);
        }

        public override void SetRxWait(int timeout)
        {
            if (!IsOpen())
            {
                return;
            }

            NativeMethods.Commtimeouts to;

            to.WriteTotalTimeoutMultiplier = 1;
            to.WriteTotalTimeoutConstant = 2000;
            // Interval and multiplier zero leave only the constant, so a read waits at most
            // timeout ms in total whatever its length; with timeout 0 all read fields are zero and
            // a read waits until length bytes arrive.
            to.ReadIntervalTimeout = 0;
            to.ReadTotalTimeoutMultiplier = 0;
            to.ReadTotalTimeoutConstant = (uint)timeout;

            NativeMethods.SetCommTimeouts(MHandle, ref to);
        }

        public override bool SetParameters(int baudRate, Parity parity, int bits, StopBits stopBits, Handshake handshake)
        {
            if (!IsOpen())
            {
                return false;
            }

            // Starting from the port's current state keeps the fields not set here, such as the
            // XON/XOFF characters.
            NativeMethods.GetCommState(MHandle, out NativeMethods.Dcb dcb);
            dcb.BaudRate = (uint)baudRate;
            dcb.ByteSize = (byte)bits;
            // The Parity enum values 0 to 4 match the Win32 codes for none, odd, even, mark and
            // space, so a direct cast works.
            dcb.Parity = (byte)parity;

            // Win32 encodes one, one-and-a-half and two stop bits as 0, 1 and 2; StopBits.None
            // throws.
            switch (stopBits)
            {
                case StopBits.One:
                    dcb.StopBits = 0;
                    break;
                case StopBits.OnePointFive:
                    dcb.StopBits = 1;
                    break;
                case StopBits.Two:
                    dcb.StopBits = 2;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("stopBits", "Invalid value for stopBits");
            }

            // The whole flag word is replaced, so flags read by GetCommState, including the binary
            // and parity-check bits, are cleared; None gives (1 << 4) | (1 << 12) = 0x1010, DTR
            // and RTS held on with no flow control. Handshake.RequestToSendXOnXOff reaches the
            // default and throws.
            switch (handshake)
            {
                case Handshake.None:
                    dcb.Handshake = (NativeMethods.DTR_CONTROL_ENABLE << NativeMethods.F_DTR_CONTROL) | (NativeMethods.RTS_CONTROL_ENABLE << NativeMethods.F_RTS_CONTROL);
                    break;
                case Handshake.RequestToSend:
                    dcb.Handshake = (NativeMethods.DTR_CONTROL_HANDSHAKE << NativeMethods.F_DTR_CONTROL) | (NativeMethods.RTS_CONTROL_HANDSHAKE << NativeMethods.F_RTS_CONTROL) | (1u << NativeMethods.F_OUTX_CTS_FLOW) | (1u << NativeMethods.F_OUTX_DSR_FLOW) | (1u << NativeMethods.F_DSR_SENSITIVITY);
                    break;
                case Handshake.XOnXOff:
                    dcb.Handshake = (NativeMethods.DTR_CONTROL_ENABLE << NativeMethods.F_DTR_CONTROL) | (NativeMethods.RTS_CONTROL_ENABLE << NativeMethods.F_RTS_CONTROL) | (1u << NativeMethods.F_OUT_X) | (1u << NativeMethods.F_IN_X);
                    break;
                default:
                    throw new Exception("Unexpected Case");
            }

            NativeMethods.SetCommState(MHandle, ref dcb);

            return true;
        }

        /// <summary>
        /// Fills in 8 data bits, one stop bit and no handshake.
        /// </summary>
        public override void SetParameters(int baudRate, Parity parity)
        {
            SetParameters(baudRate, parity, 8, StopBits.One, Handshake.None);
        }

        public override bool IsOpen()
        {
            return MHandle != NativeMethods.INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// These three line-control overrides do nothing in this class.
        /// </summary>
        protected override void SetDtr(bool state)
        {
        }

        protected override void SetRts(bool state)
        {
        }

        protected override void SetTxd(bool state)
        {
        }

        protected static string ComName(string name)
        {
            return @"\\.\" + name;
        }

        internal static class NativeMethods
        {
            internal const uint GENERIC_READ = 0x80000000;
            internal const uint GENERIC_WRITE = 0x40000000;
            internal const uint PURGE_TXCLEAR = 0x4;
            internal const uint PURGE_RXCLEAR = 0x8;
            internal const int INVALID_HANDLE_VALUE = -1;
            internal const int OPEN_EXISTING = 3;
            /// <summary>
            /// Bit positions inside the DCB flag word, which the Dcb struct names Handshake.
            /// </summary>
            public const int F_BINARY = 0;
            public const int F_PARITY = 1;
            public const int F_OUTX_CTS_FLOW = 2;
            public const int F_OUTX_DSR_FLOW = 3;
            public const int F_DTR_CONTROL = 4;
            public const int F_DSR_SENSITIVITY = 6;
            public const int F_TX_CONTINUE_ON_XOFF = 7;
            public const int F_OUT_X = 8;
            public const int F_IN_X = 9;
            public const int F_ERROR_CHAR = 10;
            public const int F_NULL = 11;
            public const int F_RTS_CONTROL = 12;
            public const int F_ABORT_ON_ERROR = 14;
            /// <summary>
            /// Two-bit values that are shifted to F_DTR_CONTROL and F_RTS_CONTROL.
            /// </summary>
            public const uint DTR_CONTROL_DISABLE = 0x0;
            public const uint DTR_CONTROL_ENABLE = 0x1;
            public const uint DTR_CONTROL_HANDSHAKE = 0x2;
            public const uint RTS_CONTROL_DISABLE = 0x0;
            public const uint RTS_CONTROL_ENABLE = 0x1;
            public const uint RTS_CONTROL_HANDSHAKE = 0x2;
            public const uint RTS_CONTROL_TOGGLE = 0x3;

            [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true, CharSet = CharSet.Auto)]
            internal static extern int CreateFile(string lpFileName, uint dwDesiredAccess, int dwShareMode, int lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, int hTemplateFile);

            [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
            internal static extern void CloseHandle(int hFile);

            [DllImport("kernel32.dll", EntryPoint = "ReadFile", SetLastError = true)]
            internal static extern bool ReadFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToRead, out int lpNumberOfBytesRead, int lpOverlapped);

            [DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
            internal static extern bool WriteFile(int hFile, byte[] lpBuffer, int nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, int lpOverlapped);

            [DllImport("kernel32.dll", EntryPoint = "GetCommState", SetLastError = true)]
            internal static extern int GetCommState(int hFile, out Dcb dcb);

            [DllImport("kernel32.dll", EntryPoint = "SetCommState", SetLastError = true)]
            internal static extern int SetCommState(int hFile, ref Dcb dcb);

            [DllImport("kernel32.dll", EntryPoint = "SetCommTimeouts", SetLastError = true)]
            internal static extern int SetCommTimeouts(int hFile, ref Commtimeouts to);

            [DllImport("kernel32.dll", EntryPoint = "PurgeComm", SetLastError = true)]
            internal static extern int PurgeComm(int hFile, uint mode);

            /// <summary>
            /// Five 32-bit fields in the order of the Win32 COMMTIMEOUTS structure, all in
            /// milliseconds.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct Commtimeouts
            {
                public uint ReadIntervalTimeout;
                public uint ReadTotalTimeoutMultiplier;
                public uint ReadTotalTimeoutConstant;
                public uint WriteTotalTimeoutMultiplier;
                public uint WriteTotalTimeoutConstant;
            }

            /// <summary>
            /// Follows the Win32 DCB field order; the single Handshake field holds the flag word
            /// that Win32 declares as separate bit fields.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 1)]
            public struct Dcb
            {
                public uint DCBlength;
                public uint BaudRate;
                public uint Handshake;
                public short wReserved;
                public short XonLim;
                public short XoffLim;
                public byte ByteSize;
                public byte Parity;
                public byte StopBits;
                public byte XonChar;
                public byte XoffChar;
                public byte ErrorChar;
                public byte EofChar;
                public byte EvtChar;
                public short wReserved2;
            }
        }
    }
}
