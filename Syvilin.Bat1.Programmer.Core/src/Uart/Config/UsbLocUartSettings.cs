/*
 * UART settings for a device selected by LocId, with the baud rate preset to 38400.
 */
using Bat1.Connection;

namespace Syvilin.Bat1.Programmer.Core.Uart.Config
{
    public class UsbLocUartSettings : UartSettings
    {
        private const int DefaultBaudrate = 38400;

        public UsbLocUartSettings()
        {
            BaudRate = DefaultBaudrate;
        }

        public uint LocId { get; set; }
    }
}
