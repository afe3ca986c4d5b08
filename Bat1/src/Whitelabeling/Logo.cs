/*
 * Holds a logo bitmap as a plane × row × column byte array and copies it to and from a binary
 * span, one byte per cell.
 */
using SpanDex;

namespace Bat1.Whitelabeling
{
    public class Logo
    {
        internal const int Size = 9600;

        /// <summary>
        /// The setter is private, but callers can still write the array elements.
        /// </summary>
        public byte[,,] Data { get; private set; } = new byte[Constants.LogoPlanes, Constants.LogoRows, Constants.LogoWidth];

        internal static Logo Read(ref SpanReader reader)
        {
            var logo = new Logo();
            // Plane is outermost and column innermost, the same order Write uses, so bytes
            // round-trip. The reader must hold LogoPlanes × LogoRows × LogoWidth bytes.
            for (int plane = 0; plane < Constants.LogoPlanes; plane++)
            {
                for (int row = 0; row < Constants.LogoRows; row++)
                {
                    for (int column = 0; column < Constants.LogoWidth; column++)
                    {
                        logo.Data[plane, row, column] = reader.ReadByte();
                    }
                }
            }
            return logo;
        }

        internal static void Write(Logo self, ref SpanWriter writer)
        {
            for (int plane = 0; plane < Constants.LogoPlanes; plane++)
            {
                for (int row = 0; row < Constants.LogoRows; row++)
                {
                    for (int column = 0; column < Constants.LogoWidth; column++)
                    {
                        writer.WriteByte(self.Data[plane, row, column]);
                    }
                }
            }
        }
    }
}
