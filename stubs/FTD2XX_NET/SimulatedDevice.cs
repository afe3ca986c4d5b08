// Part of the stand-in for FTDI's D2XX driver (FTD2XX_NET): a simulated device that a test or an
// example plugs into the driver in place of USB hardware, which these machines lack.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    /// <summary>
    /// Bytes the host writes reach Receive at once; what the device answers with Send waits there
    /// for the host's reads.
    /// </summary>
    public abstract class SimulatedDevice
    {
        private readonly Queue<byte> toHost = new Queue<byte>();

        protected SimulatedDevice(string description, uint locId)
        {
            Description = description;
            LocId = locId;
        }

        public string Description { get; }

        public uint LocId { get; }

        protected internal abstract void Receive(ReadOnlySpan<byte> data);

        /// <summary>
        /// The host changed its DTR or RTS line; true is asserted.
        /// </summary>
        protected internal virtual void LinesChanged(bool dtr, bool rts)
        {
        }

        protected void Send(ReadOnlySpan<byte> data)
        {
            foreach (var b in data)
                toHost.Enqueue(b);
        }

        internal int Read(byte[] buffer, int count)
        {
            var n = 0;
            while (n < count && toHost.Count > 0)
                buffer[n++] = toHost.Dequeue();
            return n;
        }

        internal void Purge() => toHost.Clear();
    }
}
