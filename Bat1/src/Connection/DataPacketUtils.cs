/*
 * Marker bytes that open and close short and data packets, and the full length of a data packet.
 */
namespace Bat1.Connection
{
    internal static class DataPacketUtils
    {
        public static byte CPKT_SHORT_START { get; } = 0x99;
        public static byte CPKT_SHORT_END { get; } = 0x88;

        public static byte CPKT_DATA_START { get; } = 0x77;
        public static byte CPKT_DATA_END { get; } = 0x66;

        /// <summary>
        /// For example, 3 payload bytes give 6 + 3 + 2 = 11.
        /// </summary>
        public static int CPKT_PACKET_SIZE(int maxData) =>
            DataPacketStart.Size + maxData + DataPacketEnd.Size;
    }
}
