/*
 * Adds the name of the serial port to the shared UART settings, stored as given without any check.
 */
using Bat1.Connection;

namespace Syvilin.Bat1.Programmer.Core.Uart.Config
{
    public class ComUartSettings : UartSettings
    {
        public ComUartSettings(string portName)
        {
            PortName = portName;
        }

        public string PortName { get; set; }
    }
}
