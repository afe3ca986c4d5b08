/*
 * Ten serial formats as a byte. Values 0–4 use eight data bits and values 5–9 use seven, each with
 * the same five parity choices.
 */
namespace Bat1.Config
{
    public enum ComPortSettings : byte
    {
        EightBitsNoParity,
        EightBitsEvenParity,
        EightBitsOddParity,
        EightBitsMarkParity,
        EightBitsSpaceParity,
        SevenBitsNoParity,
        SevenBitsEvenParity,
        SevenBitsOddParity,
        SevenBitsMarkParity,
        SevenBitsSpaceParity
    }
}
