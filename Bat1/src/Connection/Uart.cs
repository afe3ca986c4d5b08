/*
 * Abstract serial-port contract: open by numeric identifier, read and write counted bytes, flush,
 * set receive waits and line parameters, and drive the DTR, RTS and TXD lines. UartSettings
 * carries the line parameters and defaults to 9600 baud, eight data bits, one stop bit, no parity
 * and no handshake.
 */
using System.IO.Ports;

namespace Bat1.Connection
{
    /// <summary>
    /// Controls the uart.
    /// </summary>
    public abstract class Uart
    {
        public abstract bool Open(int identifier);
        public abstract void Close();
        /// <summary>
        /// Both return a byte count, and callers treat a count other than length as a failure.
        /// </summary>
        public abstract int Write(byte[] data, int length);
        public abstract int Read(byte[] data, int length);
        public abstract void Flush();
        public abstract void SetRxNowait();
        public abstract void SetRxWait(int timeout);
        public abstract bool SetParameters(int baudRate, Parity parity, int bits, StopBits stopBits, Handshake handshake);
        public abstract void SetParameters(int baudRate, Parity parity);
        public abstract bool IsOpen();
        protected abstract void SetDtr(bool state);
        protected abstract void SetRts(bool state);
        protected abstract void SetTxd(bool state);

        /// <summary>
        /// Each line setter negates the assigned value, passes the result to the matching abstract
        /// method and stores it. The getter therefore returns the level sent, not the value
        /// assigned: assigning false sends and reads back true.
        /// </summary>
        public bool Dtr {
            set
            {
                dtr = !value;
                SetDtr(!value);
            }

            get => dtr;
        }
     
        public bool Rts {
            set
            {
                rts = !value;
                SetRts(!value);
            }

            get => rts;
        }

        public bool Txd {
            set
            {
                txd = !value;
                SetTxd(!value);
            }

            get => txd;
        }

        private bool dtr;
        private bool rts;
        private bool txd;
    }

    public class UartSettings
    {
        public UartSettings()
        {
            BaudRate = DefaultBaudRate;
            StopBits = DefaultStopBits;
            Parity = DefaultParity;
            Handshake = DefaultHandshake;
            Bits = DefaultBits;
        }

        public int BaudRate { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public Handshake Handshake { get; set; }
        public int Bits { get; set; }

        public const int DefaultBaudRate = 9600;
        public const StopBits DefaultStopBits = StopBits.One;
        public const Parity DefaultParity = Parity.None;
        public const int DefaultBits = 8;
        public const Handshake DefaultHandshake = Handshake.None;
    }
}
