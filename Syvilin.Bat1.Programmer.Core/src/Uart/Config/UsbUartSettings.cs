/*
 * UART settings that add a device name, stored exactly as passed to the constructor.
 */
using Bat1.Connection;

namespace Syvilin.Bat1.Programmer.Core.Uart.Config
{
    public class UsbUartSettings : UartSettings
    {
        public UsbUartSettings(string deviceName)
        {
            DeviceName = deviceName;
        }

        public string DeviceName { get; set; }
    }
}
