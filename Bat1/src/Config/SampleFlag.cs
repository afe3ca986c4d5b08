/*
 * Sample markers: small codes for weight class or sex, plus high bits for category and fleshing
 * score.
 */
namespace Bat1.Config
{
    public enum SampleFlag
    {
        None = 0x00,

        /// <summary>
        /// Light, Ok and Heavy are plain codes 1–3, not independent bits; Heavy (3) equals Light |
        /// Ok numerically.
        /// </summary>
        Light = 0x01,
        Ok = 0x02,
        Heavy = 0x03,

        Male = 0x04,
        Female = 0x05,

        /// <summary>
        /// Category and FleshingScore use separate high bits, so they can be OR-ed onto a low code.
        /// </summary>
        Category = 0x80,
        FleshingScore = 0x40,
    }
}
