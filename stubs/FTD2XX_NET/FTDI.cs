// Stand-in for FTDI's D2XX managed wrapper (FTD2XX_NET.FTDI), which no registry here serves, with
// only the members UsbUart calls. It reaches no USB: its device list holds the simulated devices
// plugged in with PlugIn, and it passes bytes to and from the one a handle opens. A simulated
// device answers while the host writes, so a read never waits for its timeout: what is not there
// yet never comes. Line settings have no wire to act on and are only accepted on an open handle.
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_IO_ERROR = 4
        }

        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public uint LocId;
        }

        public static class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public static class FT_FLOW_CONTROL
        {
            public const ushort FT_FLOW_NONE = 0x0000;
            public const ushort FT_FLOW_RTS_CTS = 0x0100;
            public const ushort FT_FLOW_XON_XOFF = 0x0400;
        }

        public static class FT_PURGE
        {
            public const byte FT_PURGE_RX = 1;
            public const byte FT_PURGE_TX = 2;
        }

        private static readonly List<SimulatedDevice> PluggedIn = new List<SimulatedDevice>();

        private SimulatedDevice device;
        private bool dtr;
        private bool rts;

        public static void PlugIn(SimulatedDevice simulatedDevice) => PluggedIn.Add(simulatedDevice);

        public static void Unplug(SimulatedDevice simulatedDevice) => PluggedIn.Remove(simulatedDevice);

        public bool IsOpen => device != null;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)PluggedIn.Count;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (var i = 0; i < devicelist.Length && i < PluggedIn.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = PluggedIn[i].Description, LocId = PluggedIn[i].LocId };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            if (index >= PluggedIn.Count)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            device = PluggedIn[(int)index];
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            var status = HandleStatus();
            device = null;
            return status;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            var status = DeviceStatus();
            if (status != FT_STATUS.FT_OK)
                return status;
            device.Receive(new System.ReadOnlySpan<byte>(dataBuffer, 0, numBytesToWrite));
            numBytesWritten = (uint)numBytesToWrite;
            return status;
        }

        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            var status = DeviceStatus();
            if (status == FT_STATUS.FT_OK)
                numBytesRead = (uint)device.Read(dataBuffer, (int)numBytesToRead);
            return status;
        }

        public FT_STATUS Purge(uint purgemask)
        {
            var status = DeviceStatus();
            if (status == FT_STATUS.FT_OK && (purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                device.Purge();
            return status;
        }

        public FT_STATUS SetDTR(bool enable)
        {
            dtr = enable;
            return SetLines();
        }

        public FT_STATUS SetRTS(bool enable)
        {
            rts = enable;
            return SetLines();
        }

        public FT_STATUS SetBreak(bool enable) => HandleStatus();

        public FT_STATUS SetBaudRate(uint baudRate) => HandleStatus();

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity) => HandleStatus();

        public FT_STATUS SetFlowControl(ushort flowControl, byte xon, byte xoff) => HandleStatus();

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout) => HandleStatus();

        private FT_STATUS SetLines()
        {
            var status = DeviceStatus();
            if (status == FT_STATUS.FT_OK)
                device.LinesChanged(dtr, rts);
            return status;
        }

        private FT_STATUS HandleStatus() => IsOpen ? FT_STATUS.FT_OK : FT_STATUS.FT_INVALID_HANDLE;

        /// <summary>
        /// A device taken out while its handle is open fails every transfer.
        /// </summary>
        private FT_STATUS DeviceStatus()
        {
            if (!IsOpen)
                return FT_STATUS.FT_INVALID_HANDLE;
            return PluggedIn.Contains(device) ? FT_STATUS.FT_OK : FT_STATUS.FT_IO_ERROR;
        }
    }
}
